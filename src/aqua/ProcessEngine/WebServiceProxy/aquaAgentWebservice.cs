/*
 * Client side of the agent's SOAP exchange with the server. Each public method packs its
 * arguments, in order, into an object array and passes it to SoapHttpClientProtocol.Invoke. Invoke
 * writes a wrapped document/literal request whose child elements are named after the parameters,
 * posts it to Url, and deserializes the response element into the return type. The constructor
 * routes the calls through the configured proxy when a proxy host is set. The classes and enums
 * below are the message types: their property and member names are the element names and values on
 * the wire, in the tempuri namespace.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using aqua.ProcessEngine.QTP.AgentLogic;

namespace aqua.ProcessEngine.WebServiceProxy
{
    /// <summary>
    /// SOAP client of the server's agent web service (document/literal), in the form of a
    /// generated web reference. Url is set by each caller; the proxy, when proxyHost is set, here.
    /// </summary>
    [WebServiceBinding(Name = "aquaAgentWebserviceSoap", Namespace = "http://tempuri.org/")]
    public class aquaAgentWebservice : SoapHttpClientProtocol
    {
        /// <summary>
        /// The settings are read once per instance, so a change to the proxy settings only reaches
        /// instances created afterwards.
        /// </summary>
        public aquaAgentWebservice()
        {
            if (!String.IsNullOrEmpty(AgentConfiguration.ProxyHost))
            {
                // These credentials answer the proxy's authentication challenge only; the server
                // gets none from here.
                Proxy = new WebProxy(AgentConfiguration.ProxyHost, AgentConfiguration.ProxyPort)
                {
                    Credentials = new NetworkCredential(AgentConfiguration.ProxyUsername, AgentConfiguration.ProxyPassword)
                };
            }
        }

        /// <summary>
        /// Invoke finds the method by the name it is given, so that string must match the method's
        /// name. The action, namespaces and wrapped style must match the server's binding.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/CheckAgentVersion", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public AgentVersionCheckResult CheckAgentVersion(string agentCode, string agentVersion)
        {
            // Element 0 of Invoke's result is the return value; out parameters would follow it.
            return (AgentVersionCheckResult)Invoke("CheckAgentVersion", new object[] { agentCode, agentVersion })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SendKeepAlive", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SendKeepAlive(string agentCode, KeepAlive keepAlive)
        {
            // A void call still waits for the response, so a SOAP fault or HTTP error surfaces
            // here as an exception.
            Invoke("SendKeepAlive", new object[] { agentCode, keepAlive });
        }

        [SoapDocumentMethod("http://tempuri.org/GetQTPTask", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public QTPTaskWeb GetQTPTask(string agentCode)
        {
            // A response without a result element deserializes to null, so callers have to handle
            // a null task.
            return (QTPTaskWeb)Invoke("GetQTPTask", new object[] { agentCode })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SendUpdateQTP", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public ExecutionRequest SendUpdateQTP(string agentCode, QTPProcessElementStatusUpdateWeb statusUpdate)
        {
            // The test below shows that this answer can carry an Abort request for a running
            // execution; with nothing to request, it is null.
            return (ExecutionRequest)Invoke("SendUpdateQTP", new object[] { agentCode, statusUpdate })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetAttachedFile", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public AttachedFile GetAttachedFile(string agentCode, int processElementExecutionId, int fileId)
        {
            return (AttachedFile)Invoke("GetAttachedFile", new object[] { agentCode, processElementExecutionId, fileId })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/AddExecutionAttachment", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AddExecutionAttachment(string agentCode, int processElementExecutionId, string fileName, string fileExtension, byte[] data)
        {
            // The byte array travels as base64, so the whole file sits in memory and grows by
            // about a third on the wire: 3 bytes become 4 characters.
            Invoke("AddExecutionAttachment", new object[] { agentCode, processElementExecutionId, fileName, fileExtension, data });
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class AgentVersionCheckResult
    {
        public bool CheckResult { get; set; }
        public string ServerVersion { get; set; }
        public string Explanation { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public enum AquaAgentJobTypes { QTP }

    /// <summary>
    /// Enum values travel as member names, so renaming a member changes the wire value and must
    /// match the server.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum AgentServerExecutionStatus { Idle, Executing }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class KeepAlive
    {
        public string AgentCode { get; set; }
        public string AgentVersion { get; set; }
        public AquaAgentJobTypes Capability { get; set; }
        public AgentServerExecutionStatus Status { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class AttachedFileInfo
    {
        /// <summary>
        /// This Id is what GetAttachedFile receives as fileId, as AquaCallbackHelper passes it on.
        /// </summary>
        public int Id { get; set; }
        public string FileName { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class ProcessElementWeb
    {
        public AttachedFileInfo[] ScriptFiles { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class QTPTaskWeb
    {
        public int ProcessElementExecutionId { get; set; }
        public ProcessElementWeb ProcessElement { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class AttachedFile
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public enum ProcessElementExecutionStatus { InProgress, Finished, Error }

    [XmlType(Namespace = "http://tempuri.org/")]
    public enum ExecutionLogMessageType { Info, Success, Error, Fatal }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class ExecutionLogMessage
    {
        public string Message { get; set; }
        /// <summary>
        /// Written as an xs:dateTime string; the value's Kind decides whether an offset, a Z or
        /// nothing is appended.
        /// </summary>
        public DateTime OccurrenceTime { get; set; }
        public ExecutionLogMessageType Type { get; set; }
        public string Category { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class QTPProcessElementStatusUpdateWeb
    {
        public int ProcessElementExecutionId { get; set; }
        public ProcessElementExecutionStatus ExecutionStatus { get; set; }
        public ExecutionLogMessage[] ExecutionLogMessages { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public enum ExecutionRequestType { Abort }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class ExecutionRequest
    {
        /// <summary>
        /// Abort is the only value, so every request that deserializes is an Abort.
        /// ProcessElementExecutionId names the execution it targets.
        /// </summary>
        public ExecutionRequestType Type { get; set; }
        public int ProcessElementExecutionId { get; set; }
    }
}
