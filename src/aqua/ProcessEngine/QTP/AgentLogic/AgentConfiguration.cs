/*
 * Holds the agent's settings as static properties, loaded once from appSettings by the static
 * constructor the first time the class is used. Numeric settings fall back to defaults when they
 * are missing or unparsable, while string settings stay null. CheckConfigurationIsOK validates the
 * required values and prepares the temp directory. Both worker start methods call it before doing
 * any work.
 */
using System;
using System.IO;

using log4net;
namespace aqua.ProcessEngine.QTP.AgentLogic
{
    using System.Configuration;

    public class AgentConfiguration
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(AgentConfiguration));
        /// <summary>
        /// Starts true and is only ever set to false. Once a check fails, ConfigurationOK stays
        /// false for the life of the process, even if a later call would pass.
        /// </summary>
        private static bool _ConfigurationOK = true;

        public static String AgentCode { get; set; }
        public static String AquaServiceUrl { get; set; }
        public static int KeepAliveSendingFrequencyMs { get; set; }
        public static String ProxyHost { get; set; }
        public static int ProxyPort { get; set; }
        public static String ProxyUsername { get; set; }
        public static String ProxyPassword { get; set; }
        public static int MaxGUILogEntries { get; set; }

        public static String TempDirectory { get; set; }
        public static String WindowTitle { get; set; }

        static AgentConfiguration()
        {
            InitConfiguration();
        }
        private static void InitConfiguration()
        {
            AgentCode = ConfigurationManager.AppSettings["agentCode"];
            AquaServiceUrl = ConfigurationManager.AppSettings["aquaServiceUrl"];

            int iVal;
            // int.TryParse returns false for a missing (null) or non-numeric value, so an absent
            // key gives the 30000 ms default.
            if(int.TryParse(ConfigurationManager.AppSettings["keepAliveSendingFrequencyMs"], out iVal))
            {
                KeepAliveSendingFrequencyMs = iVal;
            } else
            {
                KeepAliveSendingFrequencyMs = 30000;
            }

            ProxyHost = ConfigurationManager.AppSettings["proxyHost"];
            if (int.TryParse(ConfigurationManager.AppSettings["proxyPort"], out iVal))
            {
                ProxyPort = iVal;
            }
            else
            {
                ProxyPort = 80;
            }

            ProxyUsername = ConfigurationManager.AppSettings["proxyUsername"];
            ProxyPassword = ConfigurationManager.AppSettings["proxyPassword"];

            if (int.TryParse(ConfigurationManager.AppSettings["maxGUILogEntries"], out iVal))
            {
                MaxGUILogEntries = iVal;
            } else
            {
                MaxGUILogEntries = 30;
            }

            TempDirectory = ConfigurationManager.AppSettings["tempDirectory"];
            // With windowTitle absent and AgentCode X1, the title becomes "aqua QTP agent
            // (AgentCode: X1)".
            WindowTitle = ConfigurationManager.AppSettings["windowTitle"] ?? "aqua QTP agent";
            WindowTitle += " (AgentCode: " + AgentCode + ")";
        }

        public static bool ConfigurationOK
        {
            get { return _ConfigurationOK; }
        }

        /// <summary>
        /// Runs every check rather than stopping at the first, so one call logs all missing
        /// settings. A relative TempDirectory is created if absent and then replaced by its
        /// absolute path. A rooted path is never created here; it only has to exist.
        /// </summary>
        public static bool CheckConfigurationIsOK()
        {
            if (AgentCode == null || AgentCode.Length == 0)
            {
                _Log.Error("AgentCode in Configuration not set!");
                _ConfigurationOK = false;
            }
            if (AquaServiceUrl == null || AquaServiceUrl.Length == 0)
            {
                _Log.Error("Agent Service URL in Configuration not set!");
                _ConfigurationOK = false;
            }
            if (TempDirectory == null || TempDirectory.Length == 0)
            {
                _Log.Error("Temporary directory in Configuration not set!");
                _ConfigurationOK = false;
            }
            else
            {
                if (!Path.IsPathRooted(TempDirectory))
                {
                    if (!Directory.Exists(TempDirectory))
                    {
                        try
                        {
                            Directory.CreateDirectory(TempDirectory);
                        }
                        catch (Exception ex)
                        {
                            // A failed creation is only logged; the existence check below then
                            // marks the configuration as not OK.
                            _Log.Error("Could not create Temporary directory.", ex);
                        }
                    }
                    TempDirectory = new DirectoryInfo(TempDirectory).FullName;
                }
                if (!Directory.Exists(TempDirectory))
                {
                    _Log.Error("Temporary directory not found at configured path!");
                    _ConfigurationOK = false;
                }
            }
            return _ConfigurationOK;
        }
    }
}
