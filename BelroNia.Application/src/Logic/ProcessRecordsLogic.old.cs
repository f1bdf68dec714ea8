/*
 * Runs the command-line tool for one record through cmd.exe and reports the outcome with the
 * LoadingConfigFinishArgs and FinishHandlerArgs event types. The constructor prepares the record's
 * output folder and the timeout and manual cancellation sources. BuildWorkItem builds the shell
 * command with GenerateStartInfo, awaits RunProcessAsync, downgrades the result to Failed when the
 * report file is missing, and raises FinishHandler. RunProcessAsync watches stdout and stderr for
 * failure markers and returns the RecordProgress value as an int. It raises LoadingConfigFinish
 * when the opening marker appears or, failing that, when the run ends. Output lines collect in the
 * public NoxturnalOutputMessage list, which Dispose sets to null.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;
using BelroNia.Application.Types;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace BelroNia.Application.Logic
{
    public class LoadingConfigFinishArgs_old
    {
        public bool Finished { get; set; }
        public string RecordUniqueId { get; set; }
        public string ParentId { get; set; }
    }
    public class FinishHandlerArgs_old
    {
        public RecordProgress ResultCode { get; set; }
        public string Message { get; set; }
        public RecordStatus RecordStatus { get; set; }
        public List<string> OutputMessage { get; set; }
    }

    public class ProcessRecordsLogic_old : IDisposable
    {
        private bool _disposedValue;
        private Process _exeProcess;
        private Timer _timer;
        private readonly IPathConstants _pathConstants;

        private CancellationTokenSource _timeoutCancellationSource;  // For timeout
        private CancellationTokenSource _manualCancellationSource;  // For manual cancellation
        private CancellationToken _cancellationToken;

        public bool IsCancelled { get; set; }
        public event EventHandler<LoadingConfigFinishArgs>? LoadingConfigFinish;
        public event EventHandler<FinishHandlerArgs>? FinishHandler;
        public RecordStatus RecordStatus { get; set; }
        /// <summary>
        /// Public field read by GenerateStartInfo, so callers set it before calling BuildWorkItem.
        /// </summary>
        public string LorvitorCmdPath = "";
        private string OutputDir = "";


        /// <summary>
        /// Written by both the stdout and stderr handlers and handed by reference to FinishHandler,
        /// so subscribers receive the same list the handlers fill.
        /// </summary>
        public List<string> NoxturnalOutputMessage = new List<string>();

        public bool _isConfigLoaded { get; set; }

        /// <summary>
        /// The timeout source is created here, so its clock runs from construction; the manual
        /// source starts uncancelled.
        /// </summary>
        public ProcessRecordsLogic_old(RecordStatus recordStatus, IPathConstants pathConstants, int timeoutInMilliSeconds)
        {
            _isConfigLoaded = false;
            RecordStatus = recordStatus;
            _pathConstants = pathConstants;
            Initialize();
            SetCancellationSourceToken(new CancellationTokenSource(timeoutInMilliSeconds), new CancellationTokenSource());
        }

        /// <summary>
        /// Assigning empty handlers replaces any subscribers attached before a later call to this
        /// public method. The output folder name is the record file name as it stands, stored as
        /// OutputPath and created if missing.
        /// </summary>
        public void Initialize()
        {
            LoadingConfigFinish = (e, g) => { };
            FinishHandler = (e, g) => { };

            string appData = _pathConstants.AppDataRoamingPath;
            if (!Directory.Exists(Path.Combine(appData, "Data")))
            {
                Directory.CreateDirectory(Path.Combine(appData, "Data"));
            }

            OutputDir = Path.Combine(appData, "Data", Path.GetFileName(RecordStatus.RecordPath));
            RecordStatus.OutputPath = OutputDir;
            Log.Information($"Create Record Directory: {OutputDir}");

            if (!Directory.Exists(OutputDir))
                Directory.CreateDirectory(OutputDir);
        }

        public CancellationToken CancellationToken => _cancellationToken;
        /// <summary>
        /// Replaces both sources; RunProcessAsync links whichever pair is set when it starts and
        /// later checks these fields to tell timeout from manual cancel.
        /// </summary>
        public void SetCancellationSourceToken(CancellationTokenSource cancellationTokenSource, CancellationTokenSource manualCancellationSource)
        {
            _timeoutCancellationSource = cancellationTokenSource;
            _manualCancellationSource = manualCancellationSource;
        }

        /// <summary>
        /// Only the manual source is cancelled, which RunProcessAsync reports as Cancelled unless
        /// the timeout has also fired.
        /// </summary>
        public void CancelToken()
        {
            _manualCancellationSource?.Cancel();
        }

        public ProcessStartInfo GenerateStartInfo()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                WindowStyle = ProcessWindowStyle.Normal,
                WorkingDirectory = "c:\\"
            };

            // /K runs the command and keeps the shell open, and "& exit" then closes the shell
            // once the tool returns. cmd strips the outer quote pair of a command that begins with
            // a quote, so the doubled quotes leave the quoted tool path and arguments intact.
            string args = "/K " +
                     $"\"\"{LorvitorCmdPath}\" /lorvitor /recording \"{RecordStatus.RecordPath}\" /statistics /culture \"de-de\" /output \"{OutputDir}\"\" & exit";

            Console.WriteLine(args);
            Log.Information("Noxturnal CLI: " + args);

            startInfo.Arguments = args;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // CreateNoWindow false lets the shell open its own console window while stdout and
            // stderr are still redirected.
            startInfo.CreateNoWindow = false;

            return startInfo;
        }

        public async ValueTask BuildWorkItem()
        {
            RecordStatus.Status = RecordProgress.InProgress;

            if (RecordStatus == null)
            {
                var finishArgs = new FinishHandlerArgs()
                {
                    ResultCode = RecordProgress.Failed,
                    RecordStatus = RecordStatus,
                };

                FinishHandler?.Invoke(this, finishArgs);
            }

            try
            {
                var startInfo = GenerateStartInfo();
                var result = (RecordProgress)await RunProcessAsync(startInfo);
                // The report file check overrides whatever the run returned. A run reported as
                // Finished or Cancelled that left no ReportParameters_1.xml is stored and reported
                // as Failed.
                if(File.Exists(Path.Combine(OutputDir, "ReportParameters_1.xml")) == false)
                {
                    Log.Error("ReportParameters_1 not found: " + RecordStatus.RecordUniqueId);
                    result = RecordProgress.Failed;
                }

                RecordStatus.Status = result;
                Log.Information("Record: " + RecordStatus.RecordUniqueId + " " + $"FinishHandlerArgs: {result.ToString()}");

                var finishArgsnew = new FinishHandlerArgs()
                {
                    ResultCode = result,
                    RecordStatus = RecordStatus,
                    OutputMessage = NoxturnalOutputMessage
                };

                // Joined with '|' only for the console line; the handler still receives the list
                // itself.
                string output = String.Join("|", finishArgsnew.OutputMessage.ToArray());
                Console.WriteLine($"finishArgsnew OutputMessage:{output}");
                
                FinishHandler?.Invoke(this, finishArgsnew);
            }
            catch (Exception ex)
            {
                // Finished is raised here only when the try body has not raised it already.
                if (FinishHandler != null && RecordStatus != null && RecordStatus.Status == RecordProgress.InProgress)
                {
                    RecordStatus.Status = RecordProgress.Failed;
                    var finishArgs = new FinishHandlerArgs()
                    {
                        ResultCode = RecordProgress.Failed,
                        RecordStatus = RecordStatus,
                    };

                    FinishHandler?.Invoke(this, finishArgs);
                }

                // call finish if not already called
                if (_isConfigLoaded == false)
                {
                    _isConfigLoaded = true;
                    LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs
                    {
                        Finished = true,
                        RecordUniqueId = RecordStatus.RecordUniqueId,
                        ParentId = RecordStatus.ParentId
                    });
                }
                Log.Error("BuildWorkItem exception: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Throws when either cancellation source is missing. Otherwise errors during the run
        /// become a result instead of an exception, passed through a TaskCompletionSource whose
        /// first TrySetResult wins.
        /// </summary>
        public async Task<int> RunProcessAsync(ProcessStartInfo startInfo)
        {
            if (_timeoutCancellationSource == null || _manualCancellationSource == null)
            {
                throw new Exception("Cancellation token failed");
            }

            // Combine the timeout and manual cancellation tokens
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                _timeoutCancellationSource.Token,
                _manualCancellationSource.Token
            );

            try
            {
                var tcs = new TaskCompletionSource<int>();
                // Starts as WaitingForAction, and any handler that sees a failure marker moves it
                // to Failed. After a normal exit, only the untouched value becomes Finished.
                RecordProgress progressStatus = RecordProgress.WaitingForAction;

                // Any stderr line marks the run as Failed; the final null line does not.
                DataReceivedEventHandler errorData = (sender, args) =>
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(args.Data))
                        {
                            Log.Error("Record Failed: " + RecordStatus.RecordUniqueId);
                            NoxturnalOutputMessage.Add(args.Data);
                            progressStatus = RecordProgress.Failed;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("DataReceivedEventHandler errorData", ex.Message);
                    }
                };

                DataReceivedEventHandler outputData = (sender, args) =>
                {
                    try
                    {
                        var data = args.Data;
                        Log.Information(data + " " + RecordStatus.RecordUniqueId);
                        Console.WriteLine(data + " " + RecordStatus.RecordUniqueId);

                        if (!string.IsNullOrEmpty(data))
                        {
                            NoxturnalOutputMessage.Add(data);
                        }

                        // Raises LoadingConfigFinish for every stdout line holding the opening
                        // marker (a case-sensitive match), not only the first.
                        if (!string.IsNullOrEmpty(data) && data.Contains(TextConstants.ProcessRecords_Record_Opening))
                        {
                            _isConfigLoaded = true;
                            LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs
                            {
                                Finished = true,
                                RecordUniqueId = RecordStatus.RecordUniqueId,
                                ParentId = RecordStatus.ParentId
                            });
                        }

                        // "Fail" and the another-instance text must match the whole line, while
                        // "Error" is a case-sensitive substring check. So "Fail" or "Load Error 3"
                        // fail the run, but "failed" or "error" do not; on stderr any non-empty
                        // line fails it.
                        if (data == "Fail" || data == TextConstants.ProcessRecords_Another_Instance)
                        {
                            progressStatus = RecordProgress.Failed;
                        }
                        else if(data?.Contains("Error") == true)
                        {
                            progressStatus = RecordProgress.Failed;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("DataReceivedEventHandler outputData", ex.Message);
                    }
                };

                _exeProcess = new Process { StartInfo = startInfo };
                _exeProcess.OutputDataReceived += outputData;
                _exeProcess.ErrorDataReceived += errorData;
                _exeProcess.EnableRaisingEvents = true;
                try
                {
                    _exeProcess.Start();
                    // Both stdout and stderr are read asynchronously.
                    _exeProcess.BeginOutputReadLine();
                    _exeProcess.BeginErrorReadLine();
                    // The wait ends on process exit, or with OperationCanceledException when
                    // either token in the linked source is cancelled.
                    await _exeProcess.WaitForExitAsync(linkedTokenSource.Token);
                    if(progressStatus == RecordProgress.WaitingForAction)              
                       progressStatus = RecordProgress.Finished;
                    
                    tcs.TrySetResult((int)progressStatus);
                }
                catch (OperationCanceledException)
                {
                    try { 
                    // ExitTime throws while the process is still running, the usual state after a
                    // cancelled wait, so this logging is wrapped to let the kill below still run.
                    TimeSpan duration = new TimeSpan(_exeProcess.ExitTime.Ticks - _exeProcess.StartTime.Ticks);                  
                    Log.Information("Record (" + RecordStatus.RecordUniqueId + ")" + " process time duration: " + duration.TotalMilliseconds.ToString());
                    }
                    catch (Exception)
                    {
                    }
                    // Kill(true) ends the shell and the tool it started.
                    try { _exeProcess.Kill(true); } catch (Exception) { }
                    
                    // Timeout is checked before manual cancel. Because only the first TrySetResult
                    // counts, a run where both fired returns Failed even though progressStatus
                    // ends as Cancelled.
                    if (_timeoutCancellationSource.IsCancellationRequested)
                    {
                        // Raises the loading signal when no output arrived or the opening marker
                        // was never seen, and sets the flag so the finally block does not raise it
                        // again.
                        if (NoxturnalOutputMessage.Count == 0 || _isConfigLoaded == false)
                        {
                            _isConfigLoaded = true;
                            LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs
                            {
                                Finished = true,
                                RecordUniqueId = RecordStatus.RecordUniqueId,
                                ParentId = RecordStatus.ParentId
                            });
                        }

                        NoxturnalOutputMessage.Add("Time Out");
                        progressStatus = RecordProgress.Failed;
                        tcs.TrySetResult((int)progressStatus);
                    }

                    if (_manualCancellationSource.IsCancellationRequested)
                    {
                        Log.Information("Process was manually cancelled.");
                        progressStatus = RecordProgress.Cancelled;
                        tcs.TrySetResult((int)progressStatus);
                    }

                }
                catch (Exception ex)
                {
                    Log.Error("Record: " + RecordStatus.RecordUniqueId + " " + ex.Message);
                    // A RecordProgress value is passed as int and is cast back by the caller.
                    tcs.TrySetResult((int)RecordProgress.Failed);
                }
                finally
                {
                    if (_exeProcess != null)
                    {
                        _exeProcess.OutputDataReceived -= outputData;
                        _exeProcess.ErrorDataReceived -= errorData;
                        _exeProcess.Dispose();
                        _exeProcess = null;
                    }

                    // Last chance for the loading signal: a run that never printed the marker and
                    // did not take the timeout path still sends it here.
                    if (_isConfigLoaded == false)
                    {
                        LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs
                        {
                            Finished = true,
                            RecordUniqueId = RecordStatus.RecordUniqueId,
                            ParentId = RecordStatus.ParentId
                        });

                        _isConfigLoaded = true;
                    }
                }
               
                Log.Information("Record: " + RecordStatus.RecordUniqueId + " RunProcessAsync");
                return await tcs.Task;
            }
            finally
            {
                // The outer finally releases the linked source after the result has been read.
                linkedTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Disposes both cancellation sources and sets NoxturnalOutputMessage to null; the flag
        /// makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposedValue)
            {
                _manualCancellationSource?.Dispose();
                _timeoutCancellationSource?.Dispose();
                NoxturnalOutputMessage = null;

                _disposedValue = true;
            }
        }
    }
}
