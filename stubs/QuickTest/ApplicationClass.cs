// Stand-in for the test tool, which can't be had here: managed classes behind the src/QuickTest
// interfaces. A test folder's action scripts are its *.mts files; a run goes through their lines:
// "Wait N" sleeps N seconds, "Reporter.ReportEvent micFail, "step", "details"" fails the run.
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuickTest
{
    public class ApplicationClass : Application
    {
        private TestClass _Test;

        public bool Visible { get; set; }

        public Test Test
        {
            get { return _Test; }
        }

        /// <summary>
        /// Empty in this stub, while the real tool's Launch starts the application. Visible is
        /// likewise a plain property that shows nothing.
        /// </summary>
        public void Launch()
        {
        }

        /// <summary>
        /// OpenInReadOnlyMode and SaveCurrent are ignored in this stub; the real tool honors both.
        /// </summary>
        public void Open(string TestPath, bool OpenInReadOnlyMode = false, bool SaveCurrent = false)
        {
            if (!Directory.Exists(TestPath))
                throw new DirectoryNotFoundException("Test not found: " + TestPath);
            _Test = new TestClass(TestPath);
        }

        public void Quit()
        {
            if (_Test != null && _Test.IsRunning)
                _Test.Stop();
            _Test = null;
        }
    }

    public class RunResultsOptionsClass : RunResultsOptions
    {
        public string ResultsLocation { get; set; }
    }

    public class ParametersClass : Parameters
    {
    }

    public class ParameterDefinitionsClass : ParameterDefinitions
    {
        public Parameters GetParameters()
        {
            return new ParametersClass();
        }

        /// <summary>
        /// Always empty in this stub, so a test never has parameters here. The real collection
        /// lists the parameters defined for the test.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return new object[0].GetEnumerator();
        }
    }

    public class LastRunResultsClass : LastRunResults
    {
        public string Path { get; set; }
        public string Status { get; set; }
        public string LastError { get; set; }
    }

    public class TestClass : Test
    {
        private static readonly Regex _Wait = new Regex(@"^\s*Wait\s+(\d+)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex _Fail = new Regex(@"^\s*Reporter\.ReportEvent\s+micFail\s*,\s*""([^""]*)""\s*,\s*""([^""]*)""", RegexOptions.IgnoreCase);

        private readonly string _TestPath;
        private readonly ManualResetEvent _StopRequested = new ManualResetEvent(false);
        private LastRunResultsClass _Results = new LastRunResultsClass();
        private Thread _RunThread;
        private volatile bool _Running;

        public TestClass(string testPath)
        {
            _TestPath = testPath;
        }

        public LastRunResults LastRunResults
        {
            get { return _Results; }
        }

        public bool IsRunning
        {
            get { return _Running; }
        }

        public ParameterDefinitions ParameterDefinitions
        {
            get { return new ParameterDefinitionsClass(); }
        }

        /// <summary>
        /// Makes the results folder and runs the scripts on a thread of its own.
        /// </summary>
        public void Run(RunResultsOptions ResultsOptions = null, bool WaitOnReturn = true, object Parameters = null)
        {
            if (_Running)
                throw new InvalidOperationException("The test is already running.");
            _Results = new LastRunResultsClass
            {
                Path = ResultsOptions != null ? ResultsOptions.ResultsLocation : Path.Combine(_TestPath, "Res1"),
                Status = "Running",
                LastError = ""
            };
            Directory.CreateDirectory(_Results.Path);
            _StopRequested.Reset();
            _Running = true;
            _RunThread = new Thread(Execute) { IsBackground = true };
            _RunThread.Start();
            if (WaitOnReturn)
                _RunThread.Join();
        }

        public void Stop()
        {
            if (!_Running)
                throw new InvalidOperationException("No run in progress.");
            _StopRequested.Set();
            _RunThread.Join();
        }

        private void Execute()
        {
            string[] scripts = Directory.GetFiles(_TestPath, "*.mts", SearchOption.AllDirectories);
            Array.Sort(scripts, StringComparer.Ordinal);
            string status = "Passed";
            string lastError = "";
            if (scripts.Length == 0)
            {
                status = "Failed";
                lastError = "No action script (*.mts) found in " + _TestPath;
            }
            foreach (string script in scripts)
            {
                foreach (string line in File.ReadAllLines(script))
                {
                    Match match = _Wait.Match(line);
                    if (match.Success && _StopRequested.WaitOne(int.Parse(match.Groups[1].Value) * 1000))
                    {
                        status = "Stopped";
                        break;
                    }
                    match = _Fail.Match(line);
                    if (match.Success)
                    {
                        status = "Failed";
                        lastError = match.Groups[2].Value;
                    }
                }
                if (status == "Stopped")
                    break;
            }
            File.WriteAllText(Path.Combine(_Results.Path, "Report.txt"),
                "Test: " + _TestPath + Environment.NewLine + "Status: " + status + Environment.NewLine + "LastError: " + lastError + Environment.NewLine);
            _Results.LastError = lastError;
            _Results.Status = status;
            _Running = false;
        }
    }
}
