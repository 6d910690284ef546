/*
 * Tests AgentConfiguration.CheckConfigurationIsOK and the CustomLogger appender. Each
 * configuration check runs in a fresh AppDomain: settings go in through the domain data slot "in",
 * the child domain configures log4net with a MemoryAppender, runs the check and places the result,
 * the error messages and the resolved temp folder in "out". The assembly-level attribute turns off
 * parallel test runs, since all tests here and in the other classes share static
 * AgentConfiguration, the process current directory and log4net setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using aqua.ProcessEngine.QTP.AgentLogic;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QTPAgent.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// A failed check stays failed for the whole process, so each check runs in an AppDomain
        /// of its own: settings in, result, logged errors and resolved temp folder out.
        /// </summary>
        private static object[] CheckInOwnDomain(string agentCode, string serviceUrl, string tempDirectory, bool checkTwice)
        {
            // Reusing the current setup information gives the child domain the same base
            // directory, so it can load the agent and log4net assemblies.
            AppDomain domain = AppDomain.CreateDomain("config", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Only strings, booleans and string arrays cross the domain boundary in either
                // direction.
                domain.SetData("in", new object[] { agentCode, serviceUrl, tempDirectory, checkTwice });
                // CheckInThisDomain is static, so the callback runs in the child domain without
                // carrying any object state across.
                domain.DoCallBack(CheckInThisDomain);
                return (object[])domain.GetData("out");
            }
            finally
            {
                // Unloading in finally discards the refused-configuration state and the log setup
                // even when the callback throws.
                AppDomain.Unload(domain);
            }
        }

        private static void CheckInThisDomain()
        {
            object[] settings = (object[])AppDomain.CurrentDomain.GetData("in");
            MemoryAppender log = new MemoryAppender();
            // The MemoryAppender keeps every event in memory so the error messages can be returned
            // to the caller.
            BasicConfigurator.Configure(log);
            AgentConfiguration.AgentCode = (string)settings[0];
            AgentConfiguration.AquaServiceUrl = (string)settings[1];
            AgentConfiguration.TempDirectory = (string)settings[2];
            bool ok = AgentConfiguration.CheckConfigurationIsOK();
            // The second check uses complete settings and replaces ok, so a test can show that an
            // earlier refusal still holds.
            if ((bool)settings[3])
            {
                AgentConfiguration.AgentCode = "agent";
                AgentConfiguration.AquaServiceUrl = "http://127.0.0.1:1/";
                AgentConfiguration.TempDirectory = Path.GetTempPath();
                ok = AgentConfiguration.CheckConfigurationIsOK();
            }
            // Keeps only Error-level messages, in the order they were logged.
            string[] errors = log.GetEvents().Where(e => e.Level == Level.Error).Select(e => e.RenderedMessage).ToArray();
            // TempDirectory is read after the check to see how the check resolved it, e.g. a
            // relative name turned into a full path.
            AppDomain.CurrentDomain.SetData("out", new object[] { ok, errors, AgentConfiguration.TempDirectory });
        }

        [Fact]
        public void MissingSettingsAreAllReportedAndTheConfigurationStaysRefused()
        {
            // Null code, empty URL and null temp folder each count as not set; the list holds
            // exactly three errors, so the second, complete check logs no error of its own.
            object[] result = CheckInOwnDomain(null, "", null, true);
            Assert.False((bool)result[0]);
            Assert.Equal(new[] { "AgentCode in Configuration not set!", "Agent Service URL in Configuration not set!", "Temporary directory in Configuration not set!" }, (string[])result[1]);
        }

        [Fact]
        public void RelativeTempFolderIsCreatedAndRootedMissingOneRefused()
        {
            // The relative name resolves against the process current directory, which the child
            // domain shares, so the parent can check and delete it.
            string relative = "qtp-temp-" + Guid.NewGuid().ToString("N");
            object[] result = CheckInOwnDomain("agent", "http://127.0.0.1:1/", relative, false);
            try
            {
                Assert.True((bool)result[0]);
                Assert.Equal(Path.GetFullPath(relative), result[2]);
                Assert.True(Directory.Exists(relative));
            }
            finally
            {
                Directory.Delete(relative);
            }

            // A rooted path that does not exist is refused and not created.
            string rooted = Path.Combine(Path.GetTempPath(), "qtp-missing-" + Guid.NewGuid().ToString("N"));
            result = CheckInOwnDomain("agent", "http://127.0.0.1:1/", rooted, false);
            Assert.False((bool)result[0]);
            Assert.Equal(new[] { "Temporary directory not found at configured path!" }, (string[])result[1]);
            Assert.False(Directory.Exists(rooted));
        }

        [Fact]
        public void CustomLoggerPassesOnNonDebugMessagesWithInfoHighlighted()
        {
            List<string> received = new List<string>();
            CustomLogger logger = new CustomLogger();
            // An event appended before LogTextMethod is set produces nothing and does not throw.
            logger.DoAppend(Event(Level.Info, "before the sink is set"));
            logger.LogTextMethod = (text, highlight) => received.Add(text + (highlight ? " [bold]" : ""));
            logger.DoAppend(Event(Level.Info, "info"));
            logger.DoAppend(Event(Level.Warn, "warn"));
            logger.DoAppend(Event(Level.Debug, "debug"));
            logger.DoAppend(Event(Level.Error, null));
            // Info arrives with highlight true and Warn with false; the Debug event and the Error
            // event with a null message add nothing.
            Assert.Equal(new[] { "info [bold]", "warn" }, received);
        }

        private static LoggingEvent Event(Level level, string message)
        {
            // Arguments: caller boundary type, no repository, logger name "test", level, message,
            // no exception.
            return new LoggingEvent(typeof(ConfigurationTests), null, "test", level, message, null);
        }
    }
}
