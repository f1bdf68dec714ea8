using BelroNia.Application.Models;
using Serilog;
using System.Diagnostics;

namespace BelroNia.Application.Logic
{
    /// <summary>
    /// Runs the program once per command and collects its output lines, or its error lines if it
    /// fails.
    /// </summary>
    public class NoxturnalCmdLogic : INoxturnalCmdLogic
    {
        private Process _exeProcess;
        private System.Timers.Timer _timer;

        private IApplicationLogic _applicationLogic;

        public String LorvitorCmdPath = "";
        private String OutputDir = "";
        public NoxturnalCmdLogic(IApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
        }

        public ProcessStartInfo GenerateStartInfo(String command)
        {

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Normal,
                WorkingDirectory = "c:\\"
            };

            startInfo.FileName = _applicationLogic.GetNoxturnalApplicationPath();
            var arguments = command;
            Console.WriteLine(arguments);
            Log.Information("Noxturnal CLI: " + arguments);
            startInfo.Arguments = arguments;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            // Not hides the process
            startInfo.CreateNoWindow = false;

            return startInfo;
        }

        /// <summary>
        /// The result is Finished with the stdout lines, or Failed with the stderr lines plus "Time
        /// Out" on timeout. If an exception is thrown, the task ends with that exception.
        /// </summary>
        public async Task<Tuple<RecordProgress, List<String>>> StartProcess(String command)
        {
            var startInfo = GenerateStartInfo(command);
            var finishOutput = new List<String>();
            var errorOutput = new List<String>();
            
            var tcs = new TaskCompletionSource<Tuple<RecordProgress, List<String>>>();

            var progressStatus = RecordProgress.WaitingForAction;


            DataReceivedEventHandler outputReceived = new DataReceivedEventHandler((Object sender, DataReceivedEventArgs args) =>
            {
                var output = args.Data;
                if (!string.IsNullOrEmpty(output))
                {
                    Log.Information(output);
                    finishOutput.Add(output);
                }
            });
            DataReceivedEventHandler errorReceived = new DataReceivedEventHandler((Object sender, DataReceivedEventArgs args) =>
            {
                // Any stderr line marks the run as failed; an empty line and the null that signals
                // end of stream do not.
                if (!string.IsNullOrEmpty(args.Data))
                {
                    Log.Error("Record Failed: " + args.Data);
                    errorOutput.Add(args.Data);
                    progressStatus = RecordProgress.Failed;
                }
            });
            Process exeProcess = new Process { StartInfo = startInfo };
            try
            {
                exeProcess.OutputDataReceived += outputReceived;
                exeProcess.ErrorDataReceived += errorReceived;

                // Event: Detect on process close.
                exeProcess.EnableRaisingEvents = true;

                exeProcess.Start();

                // Both stdout and stderr are read asynchronously.
                exeProcess.BeginOutputReadLine();
                exeProcess.BeginErrorReadLine();

                // The wait is 12 seconds. Kill(true) also ends child processes, and the wait after it
                // lets the output events end. If the process has already exited, Kill may throw,
                // and that exception is ignored.
                var finished = exeProcess.WaitForExit(12000);

                if (finished == false & exeProcess.HasExited == false)
                {
                    try {
                        exeProcess.Kill(true);
                        exeProcess.WaitForExit();
                    }catch( Exception e1 )
                    {

                    }
                    Log.Error("Time Out");
                    errorOutput.Add("Time Out");
                    progressStatus = RecordProgress.Failed;
                }
                else
                {
                    // Only the wait without a time-out waits for the redirected output to be read.
                    exeProcess.WaitForExit();
                }

                // Contain 2 situation. 1. Process Close function was trigger, 2 WaitForExit on conditional Time away.
                Tuple <RecordProgress, List<String>> noxturnalOutputMessage;
                // Still WaitingForAction means there was neither a timeout nor any stderr event.
                if (progressStatus == RecordProgress.WaitingForAction)
                {
                    progressStatus = RecordProgress.Finished;
                    noxturnalOutputMessage = new Tuple<RecordProgress, List<String>>(RecordProgress.Finished, finishOutput);
                }
                else
                {
                    noxturnalOutputMessage = new Tuple<RecordProgress, List<String>>(RecordProgress.Failed, errorOutput);
                }
                Console.WriteLine("noxturnalOutputMessage: " + noxturnalOutputMessage.Item1.ToString() + " Item 2: " + String.Join(',', noxturnalOutputMessage.Item2));
                tcs.TrySetResult(noxturnalOutputMessage);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                tcs.TrySetException(e);
            }
            finally
            {
                exeProcess.OutputDataReceived -= outputReceived;
                exeProcess.ErrorDataReceived -= errorReceived;

                exeProcess.Dispose();
                exeProcess = null;
            }


            return await tcs.Task;
        }
    }
}
