/*
 * Builds a throwaway root folder with tasks and temp subfolders, starts an AgentServer on a
 * loopback URL at a port found free, and writes the agent code, service URL and temp folder into
 * the static AgentConfiguration so agent code under test talks to that server. Tests drop tasks in
 * with AddTask, often with payloads built by Zip, then poll with WaitFor and read what the server
 * wrote through Output. Dispose stops the server and deletes the whole root. Because
 * AgentConfiguration is static, each new harness overwrites the settings of the previous one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using aqua.ProcessEngine.QTP.AgentLogic;
using Xunit;

namespace QTPAgent.Tests
{
    /// <summary>
    /// Runs the server's stand-in on a free loopback port with a tasks folder of its own, and
    /// points the agent's configuration at it.
    /// </summary>
    public class AgentServerHarness : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the system temp path keeps runs apart; Dispose deletes it
        /// recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "qtp-" + Guid.NewGuid().ToString("N"));
        public readonly string Tasks;
        /// <summary>
        /// The port is picked once per instance, during field initialisation, before the
        /// constructor body runs.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/aquaAgent/";
        private readonly StringWriter _Output = new StringWriter();
        private readonly AgentServer.AgentServer _Server;

        public AgentServerHarness(string serverVersion = null)
        {
            // The agent reads aquaAgentLog.config from the current folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Tasks = Directory.CreateDirectory(Path.Combine(Root, "tasks")).FullName;
            // A null serverVersion makes the server expect the agent's own version, so version
            // checks pass; any other value makes them fail.
            _Server = new AgentServer.AgentServer(Url, "agent1", serverVersion ?? AgentLogicController.GetExecutingAssemblyVersion(), Tasks, _Output);
            AgentConfiguration.AgentCode = "agent1";
            AgentConfiguration.AquaServiceUrl = Url;
            AgentConfiguration.TempDirectory = Directory.CreateDirectory(Path.Combine(Root, "temp")).FullName;
        }

        public string Output
        {
            // Returns a copy of everything written so far, so each call yields a fresh snapshot.
            get { lock (_Output) { return _Output.ToString(); } }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused loopback port, which is read back
            // and released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Lays the task out beside the tasks folder and moves it in whole, so that the server
        /// never hands out half a task.
        /// </summary>
        public void AddTask(int id, params object[] nameAndData)
        {
            // nameAndData alternates file names and byte arrays, e.g. AddTask(1, "a.zip", bytes,
            // "b.txt", bytes) yields Tasks/1 with two files.
            string staging = Directory.CreateDirectory(Path.Combine(Root, "staging" + id)).FullName;
            for (int i = 0; i < nameAndData.Length; i += 2)
                File.WriteAllBytes(Path.Combine(staging, (string)nameAndData[i]), (byte[])nameAndData[i + 1]);
            Directory.Move(staging, Path.Combine(Tasks, id.ToString()));
        }

        public static byte[] Zip(params string[] nameAndText)
        {
            MemoryStream stream = new MemoryStream();
            // The archive is disposed before ToArray so its central directory is written;
            // MemoryStream.ToArray still works after the stream is closed.
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                for (int i = 0; i < nameAndText.Length; i += 2)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(nameAndText[i]).Open()))
                        writer.Write(nameAndText[i + 1]);
            }
            return stream.ToArray();
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every 100 ms; the condition is evaluated once more afterwards so success at
            // the last moment still passes.
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(100);
            Assert.True(condition(), "Not reached within " + seconds + " s.");
        }

        public void Dispose()
        {
            // The server is stopped first, then the root with its tasks and temp folders is
            // removed.
            _Server.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
