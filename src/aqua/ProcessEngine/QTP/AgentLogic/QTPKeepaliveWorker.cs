/*
 * Reports the agent to the aqua service with a keep-alive carrying its code, assembly version, QTP
 * capability and current status. It sends one keep-alive at start and then one per configured
 * interval. The execution worker sets the status through the write-only AgentStatus property. A
 * tick that arrives while the previous send is still running is skipped.
 */
using System;
using log4net;
using System.Web.Services.Protocols;
using aqua.ProcessEngine.WebServiceProxy;

namespace aqua.ProcessEngine.QTP.AgentLogic
{
    public class QTPKeepaliveWorker
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(QTPKeepaliveWorker));
        
        private static System.Threading.Timer _Timer;
        private static volatile bool _StillWorking;
        private static volatile AgentServerExecutionStatus _AgentServerExecutionStatus;
        private static int _KeepalivePeriod;

        public static AgentServerExecutionStatus AgentStatus
        {
            set { _AgentServerExecutionStatus = value; }
        }

        public static void StartKeepingAlive()
        {
            if (!AgentConfiguration.CheckConfigurationIsOK())
            {
                _Log.Error("Error in Configuration.");
                return;
            }

            _KeepalivePeriod = AgentConfiguration.KeepAliveSendingFrequencyMs;


            System.Threading.TimerCallback tc = new System.Threading.TimerCallback(PeriodicalKeepAlive);

            _StillWorking = false;
            _AgentServerExecutionStatus = AgentServerExecutionStatus.Idle;

            // The first keep-alive is sent synchronously on the calling thread before the timer
            // exists, so the timer's first tick comes one period later.
            PeriodicalKeepAlive(null);

            _Timer = new System.Threading.Timer(tc, null, _KeepalivePeriod,
                _KeepalivePeriod);

            _Log.Info("Keepalive Thread started.");            
        }

        /// <summary>
        /// Disposing the timer stops new ticks; the loop then waits while a send is in progress.
        /// </summary>
        public static void StopKeepAlive()
        {
            _Log.Info("Stopping keep alives.");
            if(_Timer != null)
            {
                _Timer.Dispose();
                while (_StillWorking)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private static void PeriodicalKeepAlive(object obj)
        {
            if (!_StillWorking)
            {
                _StillWorking = true;

                try
                {
                    // A new client is built on every tick, so each send uses the current
                    // AquaServiceUrl.
                    aquaAgentWebservice ws = new aquaAgentWebservice();

                    KeepAlive keepAlive = new KeepAlive();
                    keepAlive.AgentCode = AgentConfiguration.AgentCode;
                    keepAlive.AgentVersion = AgentLogicController.GetExecutingAssemblyVersion();
                    keepAlive.Capability = AquaAgentJobTypes.QTP;
                    keepAlive.Status = _AgentServerExecutionStatus;

                    ws.Url = AgentConfiguration.AquaServiceUrl;

                    ws.SendKeepAlive(keepAlive.AgentCode, keepAlive);
                    _Log.Info("Sent keepalive with status:" + keepAlive.Status.ToString());
                }
                catch (Exception ex)
                {
                    _Log.Error("Exception during keepalive sent.", ex);
                }
                finally
                {
                    _StillWorking = false;
                }
            }
            else
            {
                _Log.Info("Keepalive from last time not done yet, skipping...");
            }
        }
    }
}
