/*
 * Integration tests that run the agent's workers and web service calls against AgentServerHarness,
 * reading its Output text and Tasks folder. The first test queues a task whose script waits 30
 * seconds and drops an abort file once the start is reported. It then checks that the run stops
 * early, that its results are still uploaded, and that no final status follows the abort. The
 * second test points the agent at a bare TCP listener posing as a proxy and checks that the
 * version check's request arrives there. Both change static AgentConfiguration values and set them
 * back in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using aqua.ProcessEngine.QTP.AgentLogic;
using Xunit;

namespace QTPAgent.Tests
{
    public class AbortAndProxyTests
    {
        [Fact]
        public void AbortRequestStopsTheRunningTest()
        {
            using (AgentServerHarness server = new AgentServerHarness())
            {
                ConcurrentQueue<string> log = new ConcurrentQueue<string>();
                AgentLogicController.InitializeLogging((text, highlight) => log.Enqueue(text));
                AgentConfiguration.KeepAliveSendingFrequencyMs = 500;
                server.AddTask(7, "a.zip", AgentServerHarness.Zip("Action1/Script.mts", "Wait 30"));
                AgentLogicController.InitializeWorkerThreads();
                Stopwatch watch;
                try
                {
                    AgentServerHarness.WaitFor(() => server.Output.Contains("Update 7 InProgress Info: Starting execution"), 30);
                    // Written only after the start update, so the abort answers a later update of
                    // task 7 rather than coming before the task runs.
                    File.WriteAllText(Path.Combine(server.Tasks, "7.abort"), "");
                    // Timed from the abort. The script's 30-second Wait has to be cut short, so
                    // finishing within 10 seconds shows the stop took effect.
                    watch = Stopwatch.StartNew();
                    AgentServerHarness.WaitFor(() => server.Output.Contains("Attachment 7 QTPResult.zip"), 20);
                }
                finally
                {
                    AgentLogicController.ShutDownWorkerThreads();
                    AgentConfiguration.KeepAliveSendingFrequencyMs = 30000;
                }

                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), watch.Elapsed.ToString());
                Assert.Contains("Task has been aborted by the user.", log);
                // Only output after the abort is checked, because updates before it are expected.
                string afterAbort = server.Output.Substring(server.Output.IndexOf("Abort 7"));
                Assert.DoesNotContain("Update 7 Finished", afterAbort);
                Assert.DoesNotContain("Update 7 Error", afterAbort);
                Assert.True(File.Exists(Path.Combine(server.Tasks, "7.out", "QTPResult.zip")));
            }
        }

        [Fact]
        public async Task WebServiceCallsGoThroughTheProxyWhenOneIsSet()
        {
            string explanation;
            using (AgentServerHarness server = new AgentServerHarness())
            {
                TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
                proxy.Start();
                AgentConfiguration.ProxyHost = "127.0.0.1";
                AgentConfiguration.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
                // Loopback addresses always bypass a proxy, so the server is named by a name that
                // only the proxy would resolve.
                AgentConfiguration.AquaServiceUrl = "http://aqua-server.invalid/aquaAgent/";
                try
                {
                    Task<TcpClient> accepted = proxy.AcceptTcpClientAsync();
                    // Run on another task because the call blocks while the listener holds the
                    // connection without answering. Disposing the client closes it, and the test
                    // then expects false.
                    Task<bool> check = Task.Run(() => AgentLogicController.CheckVersion(out explanation));
                    Assert.True(await Task.WhenAny(accepted, Task.Delay(10000)) == accepted, "The proxy was not called.");
                    using (TcpClient client = await accepted)
                        Assert.Equal("POST http://aqua-server.invalid/aquaAgent/ HTTP/1.1", new StreamReader(client.GetStream()).ReadLine());
                    Assert.False(await check);
                }
                finally
                {
                    AgentConfiguration.ProxyHost = null;
                    AgentConfiguration.AquaServiceUrl = server.Url;
                    proxy.Stop();
                }
                // With the proxy cleared and the URL restored, the same call must succeed, which
                // shows the settings were put back.
                Assert.True(AgentLogicController.CheckVersion(out explanation));
            }
        }
    }
}
