/*
 * Integration tests run the agent's server-facing code against an AgentServerHarness and check the
 * lines the server wrote to its output and the files left in its tasks folder. They cover version
 * checking with matching, mismatched and unreachable servers, the keep-alive sent at start, and a
 * full run of three tasks by the worker threads, ending in success, script failure and a missing
 * script.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using aqua.ProcessEngine.QTP.AgentLogic;
using Xunit;

namespace QTPAgent.Tests
{
    public class ServerJobTests
    {
        [Fact]
        public void CheckVersionAcceptsOrExplainsTheRefusal()
        {
            string explanation;
            // Read before any harness exists so the expected text matches whatever version the
            // server is told to expect.
            string version = AgentLogicController.GetExecutingAssemblyVersion();
            using (new AgentServerHarness())
            {
                Assert.True(AgentLogicController.CheckVersion(out explanation));
                Assert.Null(explanation);
                // Changing the static agent code after the harness set it makes the server reject
                // the agent.
                AgentConfiguration.AgentCode = "unknown";
                Assert.False(AgentLogicController.CheckVersion(out explanation));
                Assert.StartsWith("Incorrect agent code.", explanation);
            }
            using (new AgentServerHarness("9.9.9.9"))
            {
                Assert.False(AgentLogicController.CheckVersion(out explanation));
                Assert.Contains("Expected version: 9.9.9.9, agent version: " + version, explanation);
            }
            // After both harnesses are disposed the configuration still names the last server; a
            // fresh free port with nothing listening yields the communication failure.
            AgentConfiguration.AquaServiceUrl = "http://127.0.0.1:" + AgentServerHarness.FreePort() + "/aquaAgent/";
            Assert.False(AgentLogicController.CheckVersion(out explanation));
            Assert.StartsWith("Not possible to communicate with server.", explanation);
        }

        [Fact]
        public void KeepAliveIsSentAtStart()
        {
            using (AgentServerHarness server = new AgentServerHarness())
            {
                // Stopping right after starting still leaves at least one keep-alive in the
                // output, with the Idle status.
                QTPKeepaliveWorker.StartKeepingAlive();
                QTPKeepaliveWorker.StopKeepAlive();
                Assert.Contains("KeepAlive agent1 " + AgentLogicController.GetExecutingAssemblyVersion() + " QTP Idle", server.Output);
            }
        }

        [Fact]
        public void TasksAreRunAndReported()
        {
            using (AgentServerHarness server = new AgentServerHarness())
            {
                // Task 1 carries a script plus an Upload folder and an extra file, task 2 a script
                // reporting a failure, task 3 no .mts script at all.
                server.AddTask(1,
                    "a.zip", AgentServerHarness.Zip("Action1/Script.mts", "Wait 0", "Upload/data.txt", "uploaded"),
                    "b.txt", Encoding.UTF8.GetBytes("second"));
                server.AddTask(2, "a.zip", AgentServerHarness.Zip("Action1/Script.mts", "Reporter.ReportEvent micFail, \"Login\", \"wrong password\""));
                server.AddTask(3, "a.zip", AgentServerHarness.Zip("readme.txt", "no script"));
                AgentLogicController.InitializeWorkerThreads();
                try
                {
                    // Task 3's error update is taken as the sign the run is over; the assertions
                    // for tasks 1 and 2 rely on their updates already being in the output.
                    AgentServerHarness.WaitFor(() => server.Output.Contains("Update 3 Error"), 60);
                }
                finally
                {
                    // Stopping the workers in finally keeps them from running on after a failed
                    // wait.
                    AgentLogicController.ShutDownWorkerThreads();
                }
                string output = server.Output;

                // Extra task files land in the temp folder under "PEE" followed by the task id.
                Assert.Equal("second", File.ReadAllText(Path.Combine(AgentConfiguration.TempDirectory, "PEE1", "b.txt")));
                int start = output.IndexOf("Update 1 InProgress Info: Starting execution");
                Assert.True(start >= 0 && start < output.IndexOf("Update 1 Finished Success: Script finished with status 'Pass'"), output);
                // Files from the script's Upload folder come back to the server in the task's
                // ".out" folder, next to the zipped results.
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(server.Tasks, "1.out", "data.txt")));
                using (ZipArchive results = ZipFile.OpenRead(Path.Combine(server.Tasks, "1.out", "QTPResult.zip")))
                    Assert.Contains("Report.txt", results.Entries.Select(e => e.FullName));

                // The two updates for task 2 appear on consecutive lines, InProgress first and
                // then Error.
                Assert.Contains("Update 2 InProgress Error: Script finished with status 'Failed'" + Environment.NewLine
                    + "Update 2 Error Error: Reported error: wrong password", output);
                // Only the prefix is checked, since the message goes on with a folder path.
                Assert.Contains("Update 3 Error Error: Reported error: No action script (*.mts) found in", output);
            }
        }
    }
}
