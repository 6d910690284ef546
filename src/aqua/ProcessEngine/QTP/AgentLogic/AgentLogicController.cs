/*
 * Static entry points a host calls to bring the agent up and down. They configure log4net,
 * optionally route log output to a text callback, check the agent version against the server, and
 * start or stop the keep-alive and execution workers.
 */
using log4net;
using System;
using System.Reflection;

namespace aqua.ProcessEngine.QTP.AgentLogic
{
    public class AgentLogicController
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(AgentLogicController));

        /// <summary>
        /// Returns true only when the server reports the assembly version as compatible. On false,
        /// _explanation holds a message for the user; on true it stays null. Any exception becomes
        /// false with an explanation instead of being rethrown.
        /// </summary>
        public static bool CheckVersion(out string _explanation)
        {
            _explanation = null;
            WebServiceProxy.AgentVersionCheckResult result = null;
            try
            {
                WebServiceProxy.aquaAgentWebservice ws = new WebServiceProxy.aquaAgentWebservice();
                ws.Url = AgentConfiguration.AquaServiceUrl;
                String agentAssemblyVersion = GetExecutingAssemblyVersion();
                result = ws.CheckAgentVersion(AgentConfiguration.AgentCode, agentAssemblyVersion);
                if (!result.CheckResult)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendFormat("Agent version not compatible with server.\nExpected version: {0}, agent version: {1}",
                        result.ServerVersion, GetExecutingAssemblyVersion());
                    sb.AppendLine();
                    sb.AppendFormat("Please download proper agent package.");
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendFormat("Additional details: {0}", result.Explanation);
                    _explanation = sb.ToString();
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The unknown-agent case is recognized only by finding this phrase in the
                // exception text. If that wording changes, the error falls into the generic
                // branch.
                if (ex.ToString().Contains("Agent not recognized"))
                {
                    sb.AppendFormat("Incorrect agent code. Please check whether agent code is correct in config file and ensure agent definition exists in aqua.");
                }
                else
                {
                    sb.AppendFormat("Not possible to communicate with server. Please check server url in configuration file.\n\n{0}",
                        ex.ToString());
                }
                _explanation = sb.ToString();
                return false;
            }
        }

        public static string GetExecutingAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static void InitializeWorkerThreads()
        {
            QTPKeepaliveWorker.StartKeepingAlive();
            QTPExecutionWorker.StartExecutionPoller();
        }

        public static void InitializeLogging()
        {
            // The config file name is relative, so it is resolved against the current working
            // directory.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo("aquaAgentLog.config"));
        }

        /// <summary>
        /// Each appender whose type is exactly CustomLogger gets the callback; subclasses do not
        /// match the type equality. If no such appender is configured, the callback goes unused.
        /// </summary>
        public static void InitializeLogging(LogText loggingMethod)
        {
            InitializeLogging();
            var appenders = _Log.Logger.Repository.GetAppenders();
            foreach (var appender in appenders)
            {
                if (appender.GetType() == typeof(CustomLogger))
                {
                    ((CustomLogger)appender).LogTextMethod = loggingMethod; 
                }
            }
        }

        /// <summary>
        /// Stops keep-alives first, then waits for the execution thread. That wait can block until
        /// a task in progress completes.
        /// </summary>
        public static void ShutDownWorkerThreads()
        {
            _Log.Info("Shutting down worker threads.");
            QTPKeepaliveWorker.StopKeepAlive();
            QTPExecutionWorker.StopExecution();
        }
    }
}
