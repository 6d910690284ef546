// Stand-in for the test-management server (a server that commands other machines, not rebuilt):
// answers the agent's SOAP calls on a loopback URL and hands out the tasks laid out in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using aqua.ProcessEngine.WebServiceProxy;

namespace AgentServer
{
    /// <summary>
    /// Each folder TASKS/id (an integer) is one task, handed out once; its files in ordinal name
    /// order are the script files. A file TASKS/id.abort turns the answer to the next update of id
    /// into an Abort request. Attachments are saved to TASKS/id.out/.
    /// </summary>
    public class AgentServer : IDisposable
    {
        private const string Namespace = "http://tempuri.org/";
        private readonly HttpListener _Listener = new HttpListener();
        private readonly HashSet<int> _HandedOut = new HashSet<int>();
        private readonly Dictionary<string, XmlSerializer> _Serializers = new Dictionary<string, XmlSerializer>();
        private readonly string _AgentCode;
        private readonly string _Version;
        private readonly string _Tasks;
        private readonly TextWriter _Output;

        public AgentServer(string url, string agentCode, string version, string tasks, TextWriter output)
        {
            _AgentCode = agentCode;
            _Version = version;
            _Tasks = tasks;
            _Output = output;
            _Listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _Listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: AgentServer.exe URL AGENTCODE VERSION TASKS");
                return;
            }
            using (new AgentServer(args[0], args[1], args[2], args[3], Console.Out))
            {
                Console.WriteLine("Listening on " + args[0] + ", Enter stops.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            _Listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    XmlElement call = (XmlElement)request.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                    if (Parameter<string>(call, "agentCode") != _AgentCode)
                        throw new InvalidOperationException("Agent not recognized: " + Parameter<string>(call, "agentCode"));
                    body = "<" + call.LocalName + "Response xmlns=\"" + Namespace + "\">" + Serialize(Answer(call), call.LocalName + "Result") + "</" + call.LocalName + "Response>";
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private object Answer(XmlElement call)
        {
            int id = Parameter<int>(call, "processElementExecutionId");
            switch (call.LocalName)
            {
                case "CheckAgentVersion":
                    string version = Parameter<string>(call, "agentVersion");
                    return new AgentVersionCheckResult
                    {
                        CheckResult = version == _Version,
                        ServerVersion = _Version,
                        Explanation = version == _Version ? "" : "The server works with agent version " + _Version + " only."
                    };
                case "SendKeepAlive":
                    KeepAlive keepAlive = Parameter<KeepAlive>(call, "keepAlive");
                    Print("KeepAlive " + keepAlive.AgentCode + " " + keepAlive.AgentVersion + " " + keepAlive.Capability + " " + keepAlive.Status);
                    return null;
                case "GetQTPTask":
                    return NextTask();
                case "GetAttachedFile":
                    string file = ScriptFiles(id)[Parameter<int>(call, "fileId") - 1];
                    return new AttachedFile { FileName = Path.GetFileName(file), Data = File.ReadAllBytes(file) };
                case "SendUpdateQTP":
                    QTPProcessElementStatusUpdateWeb update = Parameter<QTPProcessElementStatusUpdateWeb>(call, "statusUpdate");
                    id = update.ProcessElementExecutionId;
                    foreach (ExecutionLogMessage message in update.ExecutionLogMessages ?? new ExecutionLogMessage[0])
                        Print("Update " + id + " " + update.ExecutionStatus + " " + message.Type + ": " + message.Message);
                    string abort = Path.Combine(_Tasks, id + ".abort");
                    if (!File.Exists(abort))
                        return null;
                    File.Delete(abort);
                    Print("Abort " + id);
                    return new ExecutionRequest { Type = ExecutionRequestType.Abort, ProcessElementExecutionId = id };
                case "AddExecutionAttachment":
                    string name = Path.GetFileName(Parameter<string>(call, "fileName"));
                    byte[] data = Parameter<byte[]>(call, "data");
                    Directory.CreateDirectory(Path.Combine(_Tasks, id + ".out"));
                    File.WriteAllBytes(Path.Combine(_Tasks, id + ".out", name), data);
                    Print("Attachment " + id + " " + name + " " + data.Length + " bytes");
                    return null;
                default:
                    throw new InvalidOperationException("Unknown method " + call.LocalName);
            }
        }

        private QTPTaskWeb NextTask()
        {
            foreach (string folder in Directory.GetDirectories(_Tasks).OrderBy(f => f, StringComparer.Ordinal))
            {
                int id;
                if (int.TryParse(Path.GetFileName(folder), out id) && _HandedOut.Add(id))
                {
                    Print("Task " + id);
                    AttachedFileInfo[] files = ScriptFiles(id).Select((f, i) => new AttachedFileInfo { Id = i + 1, FileName = Path.GetFileName(f) }).ToArray();
                    return new QTPTaskWeb { ProcessElementExecutionId = id, ProcessElement = new ProcessElementWeb { ScriptFiles = files } };
                }
            }
            return null;
        }

        private string[] ScriptFiles(int id)
        {
            return Directory.GetFiles(Path.Combine(_Tasks, id.ToString())).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private T Parameter<T>(XmlElement call, string name)
        {
            XmlElement element = call[name, Namespace];
            if (element == null)
                return default(T);
            return (T)Serializer(typeof(T), name).Deserialize(new XmlNodeReader(element));
        }

        private string Serialize(object result, string name)
        {
            if (result == null)
                return "";
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                Serializer(result.GetType(), name).Serialize(writer, result);
            }
            return xml.ToString();
        }

        /// <summary>
        /// A serializer made with its own root is not cached by the framework, so it is kept here.
        /// Each server answers its requests one at a time, on its listening thread.
        /// </summary>
        private XmlSerializer Serializer(Type type, string root)
        {
            string key = type.FullName + " " + root;
            XmlSerializer serializer;
            if (!_Serializers.TryGetValue(key, out serializer))
            {
                serializer = new XmlSerializer(type, new XmlRootAttribute(root) { Namespace = Namespace });
                _Serializers[key] = serializer;
            }
            return serializer;
        }

        private void Print(string line)
        {
            lock (_Output)
            {
                _Output.WriteLine(line);
            }
        }
    }
}
