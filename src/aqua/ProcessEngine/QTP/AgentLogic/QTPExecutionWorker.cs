/*
 * Runs one background thread that polls the aqua service for QTP tasks and executes them one at a
 * time. For each task it unpacks the scripts into a per-execution folder, drives the test tool
 * through COM, reports status, and uploads the zipped results plus files from the Upload folder.
 * While a test runs, a timer sends in-progress updates at the keep-alive interval and raises an
 * abort flag on request. It sets the keep-alive status to Executing and back to Idle around each
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using System.IO;
using System.Security.Cryptography;

using log4net;
using aqua.ProcessEngine.WebServiceProxy;
using aqua;
using aqua.Utils;
using aqua.ProcessEngine.CommonLib;
using System.Collections.Concurrent;

namespace aqua.ProcessEngine.QTP.AgentLogic
{
    public class QTPExecutionWorker
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(QTPExecutionWorker));
        private const string _PrivateKeyString = "<RSAKeyValue>RSA_PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>";
        private const string _VariableMarker = "&";
        
        /// <summary>
        /// Cleared by StopExecution. The loop checks it only between tasks, so a task in progress
        /// runs to its end.
        /// </summary>
        private static volatile bool _KeepExecutioning;
        /// <summary>
        /// True while the poller loop is live; StopExecution waits on it.
        /// </summary>
        private static volatile bool _StillWorking;
        /// <summary>
        /// Written by the timer callback on a thread-pool thread and read by the wait loop, hence
        /// volatile. It is reset to false at the start of each task.
        /// </summary>
        private static volatile bool _aborted;
        private static Thread _ExecutionPollerThread;

        private static aquaAgentWebservice _WebService;
        
        static QTPExecutionWorker()
        {            
        }

        /// <summary>
        /// If the configuration check fails, this only logs and no thread starts, so StopExecution
        /// later returns at once. The web service client is shared by the poller thread and the
        /// timer callbacks.
        /// </summary>
        public static void StartExecutionPoller()
        {
            if (!AgentConfiguration.CheckConfigurationIsOK())
            {
                _Log.Error("Error in Configuration, check log for details.");
                return;
            }
            _WebService = new aquaAgentWebservice();
            _WebService.Url = AgentConfiguration.AquaServiceUrl;

            _ExecutionPollerThread = new Thread(new ThreadStart(ExecutionThread));
            _KeepExecutioning = true;
            _ExecutionPollerThread.Start();
            _Log.Info("Execution Thread started.");
        }

        /// <summary>
        /// Blocks the caller, sleeping 100 ms per check, until the poller thread clears
        /// _StillWorking. The wait has no timeout.
        /// </summary>
        public static void StopExecution()
        {
            _KeepExecutioning = false;
            while (_StillWorking)
            {
                System.Threading.Thread.Sleep(100);
            }
            _Log.Info("Execution Thread stopped.");
        }

        private static void ExecutionThread()
        {
            _StillWorking = true;
            int counter = 0;
            while (_KeepExecutioning)
            {
                QTPTaskWeb task = null;

                try
                {
                    task = _WebService.GetQTPTask(AgentConfiguration.AgentCode);
                }
                catch (Exception ex)
                {
                    // A failed request is only logged; task stays null and the loop sleeps in the
                    // idle branch.
                    _Log.Error("Exception during getting of task.", ex);
                }

                if (task != null)
                {
                    Timer t = null;
                    QuickTest.Application QTPApplication = null;
                    try
                    {
                        AquaCallbackHelper cbHelper = 
                                new AquaCallbackHelper(
                                    AgentConfiguration.AgentCode, 
                                    _WebService, 
                                    task.ProcessElementExecutionId);

                        _Log.Info("Received Task.");
                        QTPKeepaliveWorker.AgentStatus = AgentServerExecutionStatus.Executing;
                        _aborted = false;
                        String tempDir = AgentConfiguration.TempDirectory;
                        
                        // With temp directory C:\tmp and execution id 42, this gives C:\tmp\PEE42
                        // and C:\tmp\PEE42\Upload.
                        String destFolder = tempDir + Path.DirectorySeparatorChar + "PEE" + task.ProcessElementExecutionId;
                        String uploadFolder = destFolder + Path.DirectorySeparatorChar + "Upload";

                        // Removes a folder left by an earlier run with the same id, so stale
                        // scripts or results do not mix in.
                        if (Directory.Exists(destFolder))
                            Directory.Delete(destFolder, true);

                        Directory.CreateDirectory(destFolder);
                        Directory.CreateDirectory(uploadFolder);

                        bool isFirst = true;

                        // The first script file is treated as a zip and unpacked into the folder;
                        // each later file is written as-is beside it.
                        foreach (var scriptInfo in task.ProcessElement.ScriptFiles)
                        {
                            var scriptFile = cbHelper.GetAttachedFileForInfo(scriptInfo);
                            if (isFirst)
                            {
                                CompressionHelper.ExpandFilesFromZip(destFolder, scriptFile.Data);
                                isFirst = false;
                            }
                            else
                            {                           
                                // A name that resolves outside destFolder throws here, which sends
                                // the task to the error path.
                                File.WriteAllBytes(GetPathInsideFolder(destFolder, scriptFile.FileName), scriptFile.Data);
                            }
                        }

                        SendStatusUpdateWithLogMessage(task.ProcessElementExecutionId, ProcessElementExecutionStatus.InProgress, "Starting execution", ExecutionLogMessageType.Info);
                        // The first tick comes one full interval after creation, and ticks
                        // continue until the timer is disposed in finally.
                        t = new Timer(state =>
                        {
                            if (SendInProgressStatusAndCheckForAbort(task.ProcessElementExecutionId, new List<ExecutionLogMessage>()))
                                _aborted = true;
                        }, null, AgentConfiguration.KeepAliveSendingFrequencyMs, AgentConfiguration.KeepAliveSendingFrequencyMs);

                        QTPApplication = new QuickTest.Application();
                        QTPApplication.Launch();
                        QTPApplication.Visible = false;
                        QTPApplication.Open(destFolder, false, false);

                        // These are the test's own definitions; no values from the task are set on
                        // them before Run.
                        QuickTest.Parameters QTPPars = QTPApplication.Test.ParameterDefinitions.GetParameters();

                        QuickTest.RunResultsOptions QTPResultsOpt = new QuickTest.RunResultsOptions
                        {
                            ResultsLocation = destFolder + Path.DirectorySeparatorChar + "Res1"
                        };

                        // WaitOnReturn is false, so the loop below does the waiting and can react
                        // to an abort between one-second polls.
                        QTPApplication.Test.Run(QTPResultsOpt, false, QTPPars);

                        //wait for the run to complete
                        while (QTPApplication.Test.IsRunning && _aborted == false)
                        {
                            Console.WriteLine(QTPApplication.Test.LastRunResults.Status);
                            Thread.Sleep(1000);
                        }
                        // On abort, the test is stopped best-effort and no final status is sent.
                        // The results are still zipped and uploaded below.
                        if (_aborted)
                        {
                            try
                            {
                                QTPApplication.Test.Stop();
                            }
                            catch (Exception) { }
                            _Log.Info("Task has been aborted by the user.");
                        }
                        else
                        {
                            // Any status starting with "pass", in any case, counts as success.
                            // Otherwise two updates go out: the status while still InProgress,
                            // then LastError with status Error.
                            if (QTPApplication.Test.LastRunResults.Status.StartsWith("pass", StringComparison.InvariantCultureIgnoreCase))
                            {
                                SendStatusUpdateWithLogMessage(task.ProcessElementExecutionId, ProcessElementExecutionStatus.Finished, "Script finished with status 'Pass'", ExecutionLogMessageType.Success);
                            }
                            else
                            {
                                SendStatusUpdateWithLogMessage(task.ProcessElementExecutionId, ProcessElementExecutionStatus.InProgress, string.Format("Script finished with status '{0}'", QTPApplication.Test.LastRunResults.Status), ExecutionLogMessageType.Error);
                                SendStatusUpdateWithLogMessage(task.ProcessElementExecutionId, ProcessElementExecutionStatus.Error, string.Format("Reported error: {0}", QTPApplication.Test.LastRunResults.LastError), ExecutionLogMessageType.Error);
                            }
                            _Log.Info("Task execution has been finished.");
                        }

                        var resultsPath = QTPApplication.Test.LastRunResults.Path;
                        QTPApplication.Quit();

                        // The results go up as QTPResult.zip, then each file under Upload,
                        // including subfolders, goes up as its own attachment.
                        cbHelper.AddExecutionAttachment(CompressionHelper.CompressAllFiles(resultsPath), "QTPResult.zip", ".zip");

                        var uploadDir = new DirectoryInfo(uploadFolder);
                        foreach (var uploadAttachment in uploadDir.GetFiles("*", SearchOption.AllDirectories))
                        {
                            cbHelper.AddExecutionAttachment(uploadAttachment.FullName);
                        }

                        QTPKeepaliveWorker.AgentStatus = AgentServerExecutionStatus.Idle;
                    }
                    catch (Exception ex)
                    {
                        // Any failure from unpacking through upload lands here. The status returns
                        // to Idle, an Error update of type Fatal is sent, and the application is
                        // quit if it was created.
                        QTPKeepaliveWorker.AgentStatus = AgentServerExecutionStatus.Idle;
                        SendStatusUpdateWithLogMessage(task.ProcessElementExecutionId, ProcessElementExecutionStatus.Error, "A problem occured while executing the QTP script:\n" + ex.Message, ExecutionLogMessageType.Fatal);
                        _Log.Error("A problem occured while the QTP script: " + ex.Message);
                        if (QTPApplication != null)
                        {
                            try
                            {
                                // Quit can fail when the application has already quit, so the
                                // error is ignored.
                                QTPApplication.Quit();
                            }
                            catch (Exception) { }
                        }
                    }
                    finally
                    {
                        // Stops the in-progress updates whether the task ended normally, by abort
                        // or by exception.
                        if (t != null)
                        {
                            t.Dispose();
                        }
                    }
                }
                else
                {
                    // With a one-second sleep per idle pass, this logs about every ten seconds.
                    if (counter % 10 == 0)
                        _Log.Info("No Task available.");
                    Thread.Sleep(1000);
                }
                counter++;
            }
            _StillWorking = false;
        }

        /// <summary>
        /// Returns the full path of fileName inside folder, or throws IOException. The trailing
        /// separator keeps a sibling such as PEE42x from passing the prefix test for PEE42.
        /// GetFullPath resolves ..\ parts, so ..\x.dll under C:\tmp\PEE42 becomes C:\tmp\x.dll and
        /// fails the case-insensitive StartsWith.
        /// </summary>
        private static string GetPathInsideFolder(string folder, string fileName)
        {
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, fileName));
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Script file name '" + fileName + "' points outside of the execution folder.");
            return fullPath;
        }

        /// <summary>
        /// Sends one update carrying a single "QTP agent" log message stamped with local time. A
        /// failed send is only logged, so callers never see the error.
        /// </summary>
        private static void SendStatusUpdateWithLogMessage(int id, ProcessElementExecutionStatus status,
           String msgText, ExecutionLogMessageType level)
        {
            QTPProcessElementStatusUpdateWeb statusUpdate = new QTPProcessElementStatusUpdateWeb();
            statusUpdate.ProcessElementExecutionId = id;
            statusUpdate.ExecutionStatus = status;
            ExecutionLogMessage logMessage = new ExecutionLogMessage();
            logMessage.Message = msgText;
            logMessage.OccurrenceTime = DateTime.Now;
            logMessage.Type = level;
            logMessage.Category = "QTP agent";
            statusUpdate.ExecutionLogMessages = new ExecutionLogMessage[] { logMessage };
            try
            {
                _WebService.SendUpdateQTP(AgentConfiguration.AgentCode, statusUpdate);
            }
            catch (Exception ex)
            {
                _Log.Error("Error during sending of status update for process element execution id :"
                    + statusUpdate.ProcessElementExecutionId.ToString(), ex);
            }
        }


        /// <summary>
        /// Returns true only when the server answers with an Abort request for this same execution
        /// id. A null answer, another request type or id, or a failed call all give false.
        /// </summary>
        private static bool SendInProgressStatusAndCheckForAbort(int executionId, List<ExecutionLogMessage> logMessages)
        {
            QTPProcessElementStatusUpdateWeb statusUpdate = new QTPProcessElementStatusUpdateWeb();
            statusUpdate.ExecutionLogMessages = logMessages.ToArray();
            statusUpdate.ExecutionStatus = ProcessElementExecutionStatus.InProgress;
            statusUpdate.ProcessElementExecutionId = executionId;
            try
            {
                var execReq = _WebService.SendUpdateQTP(AgentConfiguration.AgentCode, statusUpdate);
                if (execReq != null)
                {
                    _Log.Info("Received execution request");
                    if (execReq.Type == ExecutionRequestType.Abort && execReq.ProcessElementExecutionId == executionId)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _Log.Error("Error during sending of status update for process element execution id :" + statusUpdate.ProcessElementExecutionId.ToString(), ex); 
            }
            return false;
        }
    }
}
