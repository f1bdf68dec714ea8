/*
 * Runs an external command-line tool for one record and reports the outcome through two events.
 * The constructor creates the record's output folder and starts the timeout clock.
 * BuildWorkItemAsync builds the start info, and RunProcessAsync starts the tool, collects stdout
 * and stderr lines into a shared queue, waits for exit or cancellation and maps the outcome to a
 * RecordProgress. BuildWorkItemAsync stores that result on the RecordStatus, raises Finished, and
 * makes sure LoadingConfigFinished fires even when the tool never announces the record opening.
 * Cancel and Dispose both cancel the manual token that RunProcessAsync links with the timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelroNia.Application.Constants;
using BelroNia.Application.Models;
using Serilog;

namespace BelroNia.Application.Logic
{
    // -----------------------------
    // Event Args
    // -----------------------------
    public class LoadingConfigFinishArgs : EventArgs
    {
        public bool Finished { get; set; }
        public string RecordUniqueId { get; set; } = string.Empty;
        public string ParentId { get; set; } = string.Empty;
    }

    public class FinishHandlerArgs : EventArgs
    {
        public RecordProgress ResultCode { get; set; }
        public RecordStatus RecordStatus { get; set; }
        /// <summary>
        /// Empty by default, and the failure path in BuildWorkItemAsync leaves it that way, so
        /// subscribers get no output lines when a run ends in an exception.
        /// </summary>
        public List<string> OutputMessage { get; set; } = new List<string>();
    }

    // -----------------------------------
    // New, simplified logic
    // -----------------------------------
    public sealed class ProcessRecordsLogic : IDisposable
    {
        private readonly string _lorvitorCmdPath;
        private readonly string _outputDir;
        private readonly IPathConstants _paths;
        private readonly RecordStatus _recordStatus;
        /// <summary>
        /// Created in the constructor, so the timeout counts from construction rather than from
        /// process start. With a 10 minute timeout and BuildWorkItemAsync called 2 minutes later,
        /// the tool gets about 8 minutes.
        /// </summary>
        private readonly CancellationTokenSource _timeoutCts;
        /// <summary>
        /// Filled from both the stdout and stderr callbacks, which can run on different threads, so
        /// a concurrent queue is used instead of a list; it keeps the
        /// lines in order for ErrorMessage2StatusCode.
        /// </summary>
        private readonly ConcurrentQueue<string> _noxturnalOutput = new ConcurrentQueue<string>();
        /// <summary>
        /// Linked with the timeout source on each run so RunProcessAsync can tell which of the two
        /// fired.
        /// </summary>
        private readonly CancellationTokenSource _manualCts = new CancellationTokenSource();

        private Process? _process;
        /// <summary>
        /// Set when the opening marker appears in stdout or by EnsureConfigLoaded, and checked
        /// before raising LoadingConfigFinished so the signal is not sent a second time.
        /// </summary>
        private bool _configLoaded;
        private bool _disposed;

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers does not
        /// hit a null delegate.
        /// </summary>
        public event EventHandler<LoadingConfigFinishArgs> LoadingConfigFinished = (e, g) => { };
        public event EventHandler<FinishHandlerArgs> Finished = (e, g) => { };

        /// <summary>
        /// Throws ArgumentNullException for a null status, paths or tool path. Because the output
        /// folder is created here, the directories exist and RecordStatus.OutputPath is set even if
        /// the record is never run.
        /// </summary>
        public ProcessRecordsLogic(RecordStatus recordStatus, IPathConstants paths, string lorvitorCmdPath, TimeSpan timeout)
        {
            _recordStatus = recordStatus ?? throw new ArgumentNullException(nameof(recordStatus));
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
            _lorvitorCmdPath = lorvitorCmdPath ?? throw new ArgumentNullException(nameof(lorvitorCmdPath));
            _timeoutCts = new CancellationTokenSource(timeout);

            _outputDir = InitOutputDirectory();
            _recordStatus.OutputPath = _outputDir;
        }

        // Exposes the manual cancellation token source's token
        public CancellationToken CancellationToken => _manualCts.Token;

        public void Cancel() => _manualCts.Cancel();
        public RecordStatus RecordStatus => _recordStatus;

        public async ValueTask BuildWorkItemAsync()
        {
            ThrowIfDisposed();

            // Marked InProgress before the run so the catch below can use the status to tell
            // whether Finished has already been raised with a result.
            _recordStatus.Status = RecordProgress.InProgress;

            try
            {
                var result = await RunProcessAsync(CreateStartInfo()).ConfigureAwait(false);

                _recordStatus.Status = result;

                OnFinished(new FinishHandlerArgs
                {
                    ResultCode = result,
                    RecordStatus = _recordStatus,
                    OutputMessage = new List<string>(_noxturnalOutput)
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "BuildWorkItemAsync failed for {RecordId}", _recordStatus.RecordUniqueId);
                // A Finished subscriber that throws has had the result already; it is not raised again.
                if (_recordStatus.Status != RecordProgress.InProgress) return;
                _recordStatus.Status = RecordProgress.Failed;
                OnFinished(new FinishHandlerArgs
                {
                    ResultCode = RecordProgress.Failed,
                    RecordStatus = _recordStatus
                });
            }
            finally
            {
                // Ensure the “config loaded” flag is eventually signaled
                EnsureConfigLoaded();
            }
        }

        private ProcessStartInfo CreateStartInfo()
        {
            var psi = new ProcessStartInfo(_lorvitorCmdPath)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Preserve original quoting pattern.
            psi.Arguments = $" /lorvitor /recording \"{_recordStatus.RecordPath}\" /statistics /culture \"de-de\" /output \"{_outputDir}\"";
            Log.Information("Starting LorvitorCmd: {File} {Args}", psi.FileName, psi.Arguments);
            return psi;
        }

        /// <summary>
        /// Returns Finished, Failed or Cancelled, and turns exceptions from starting or waiting
        /// into Failed instead of throwing. Whichever way the wait ended, the finally block tries
        /// to end the process tree and releases the Process.
        /// </summary>
        private async Task<RecordProgress> RunProcessAsync(ProcessStartInfo psi)
        {
            // The linked token fires on either the timeout or a manual cancel, and the using
            // declaration disposes it when the method returns.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_timeoutCts.Token, _manualCts.Token);
            var ct = linkedCts.Token;

            try
            {
                _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                _process.OutputDataReceived += OnOutput;
                _process.ErrorDataReceived += OnError;

                // Asynchronous reading can only begin after Start. From then on each line arrives
                // through OnOutput or OnError.
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();

                await _process.WaitForExitAsync(ct).ConfigureAwait(false);

                // Success check: no failure markers and result file exists
                var hadFailure = _noxturnalOutput.Contains("Fail");
                var resultExists = File.Exists(Path.Combine(_outputDir, "ReportParameters_1.xml"));

                // Both conditions must hold. A "Fail" line with ReportParameters_1.xml present
                // gives Failed, and so does a clean run that leaves no such file.
                return (!hadFailure && resultExists) ? RecordProgress.Finished : RecordProgress.Failed;
            }
            catch (OperationCanceledException)
            {
                // The timeout source is checked first, so when both the timeout and a manual
                // cancel have fired the result is Failed, not Cancelled. The "Time Out" line then
                // appears in the Finished output.
                if (_timeoutCts.IsCancellationRequested)
                {
                    _noxturnalOutput.Enqueue("Time Out");
                    Log.Warning("Process timed out for {RecordId}", _recordStatus.RecordUniqueId);
                    return RecordProgress.Failed;
                }

                Log.Information("Process manually cancelled for {RecordId}", _recordStatus.RecordUniqueId);
                return RecordProgress.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Process failed for {RecordId}", _recordStatus.RecordUniqueId);
                return RecordProgress.Failed;
            }
            finally
            {
                // Best-effort kill and unhook events
                try
                {
                    // The property pattern also skips a null process. The wait after Kill takes no
                    // token because the linked token may already be cancelled, which would end
                    // that wait at once.
                    if (_process is { HasExited: false })
                    {
                        _process.Kill(entireProcessTree: true);
                        await _process.WaitForExitAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Killing process failed");
                }

                // Handlers are removed before disposal and the field is cleared, so a later
                // Dispose finds no process left to release.
                if (_process != null)
                {
                    _process.OutputDataReceived -= OnOutput;
                    _process.ErrorDataReceived -= OnError;
                    _process.Dispose();
                    _process = null;
                }
            }
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream; it and blank lines are dropped so the queue
            // holds only real lines.
            if (string.IsNullOrWhiteSpace(e.Data)) return;

            _noxturnalOutput.Enqueue(e.Data);
            Log.Information("{RecordId}: {Line}", _recordStatus.RecordUniqueId, e.Data);

            // Matches the opening marker regardless of case and only while the flag is unset, so
            // only the first matching line raises LoadingConfigFinished from here.
            if (!_configLoaded && e.Data.Contains(TextConstants.ProcessRecords_Record_Opening, StringComparison.OrdinalIgnoreCase))
            {
                _configLoaded = true;
                OnLoadingConfigFinished();
            }
        }

        private void OnError(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;

            _noxturnalOutput.Enqueue(e.Data);
            Log.Error("{RecordId}: {Line}", _recordStatus.RecordUniqueId, e.Data);
        }

        private void OnFinished(FinishHandlerArgs args) => Finished?.Invoke(this, args);

        private void OnLoadingConfigFinished()
        {
            LoadingConfigFinished?.Invoke(this, new LoadingConfigFinishArgs
            {
                Finished = true,
                RecordUniqueId = _recordStatus.RecordUniqueId,
                ParentId = _recordStatus.ParentId
            });
        }

        /// <summary>
        /// Called from the finally block of BuildWorkItemAsync. If the opening marker never
        /// appeared (timeout, cancel, early failure), subscribers waiting on LoadingConfigFinished
        /// still get one signal.
        /// </summary>
        private void EnsureConfigLoaded()
        {
            if (_configLoaded) return;
            _configLoaded = true;
            OnLoadingConfigFinished();
        }

        /// <summary>
        /// Builds &lt;AppDataRoaming&gt;/Data/&lt;record file name&gt;. CreateDirectory does
        /// nothing for an existing folder, so a folder from an earlier run is reused. If RecordPath
        /// ends in a separator the file name is empty, and Path.Combine returns the Data folder
        /// itself.
        /// </summary>
        private string InitOutputDirectory()
        {
            var baseDir = Path.Combine(_paths.AppDataRoamingPath, "Data");
            Directory.CreateDirectory(baseDir);

            var recordDir = Path.Combine(baseDir, SanitizeFolderName(Path.GetFileName(_recordStatus.RecordPath)));
            Directory.CreateDirectory(recordDir);

            Log.Information("Created record directory {RecordDir}", recordDir);
            return recordDir;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'. On Windows, where
        /// '?' is forbidden, "night?1" becomes "night_1".
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ProcessRecordsLogic));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancel runs before the sources are disposed so a wait still linked to the manual token
        /// is signalled. Errors during teardown are swallowed so Dispose does not throw, and the
        /// flag makes repeat calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                try
                {
                    Cancel();
                    _manualCts.Dispose();
                    _timeoutCts.Dispose();
                    _process?.Dispose();
                }
                catch { /* ignore */ }
            }
            _disposed = true;
        }
    }
}
