/*
 * A log4net appender that passes each event's message text to a LogText callback set at run time.
 * Until the callback is set, events are dropped.
 */
using System;
using log4net.Appender;
using log4net.Core;

namespace aqua.ProcessEngine.QTP.AgentLogic
{
    public delegate void LogText(String _text, bool _highlight);

    public class CustomLogger : AppenderSkeleton
    {
        private LogText logText = null;

        public LogText LogTextMethod
        {
            get
            {
                return logText;
            }
            set
            {
                logText = value;
            }
        }

        public CustomLogger()
        {
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (logText != null)
            {
                // Info events are flagged for highlighting. Debug events and events without a
                // message object are not forwarded.
                bool highlight = loggingEvent.Level == Level.Info;
                if(loggingEvent.MessageObject != null && loggingEvent.Level != Level.Debug)
                {
                    logText(loggingEvent.MessageObject.ToString(), highlight);
                } 
            }
        }
    }
}
