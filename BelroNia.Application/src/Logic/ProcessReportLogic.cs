/*
 * Runs a report command through ProcessBaseLogic and reports the outcome with FinishHandler.
 * BuildWorkItem starts the process with the base class's GenerateStartInfo and RunProcessAsync and
 * casts the int result to CLIStatus. It replaces that result with Failed when the expected output
 * file is missing from the status model's output path. The result is stored on the status model
 * and passed to subscribers with the collected output lines, which are also written to the console
 * joined by '|'.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;
using BelroNia.Application.Constants;
using BelroNia.Application.Types;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer; // Alias the Timer class to avoid ambiguity

namespace BelroNia.Application.Logic
{
    public class ProcessReportLogic : ProcessBaseLogic
    {
        private CancellationTokenSource _cancellationTokenSource;

        public event EventHandler<CLIFinishHandler>? FinishHandler;
        public ProcessReportLogic(string cmdPath, IStatusModel statusModel, IPathConstants pathConstants, Int32 timeoutInMilliSeconds) : base(cmdPath, statusModel, pathConstants, timeoutInMilliSeconds)
        {
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public override async Task BuildWorkItem()
        {
            try
            {
                var result = (CLIStatus)await RunProcessAsync(GenerateStartInfo());
                // For example, a successful run that leaves no file at OuputPath/OutputFileName is
                // stored and reported as Failed.
                if (File.Exists(Path.Combine(_statusModel.OuputPath, _statusModel.OutputFileName)) == false)
                {
                    result = CLIStatus.Failed;
                }

                _statusModel.Status = result;
                var finishArgs = new CLIFinishHandler()
                {
                    ResultCode = result,
                    StatusModel = _statusModel,
                    OutputMessage = NoxturnalOutputMessage
                };
               
                // Convert the List<String> to a single String
                string outputString = String.Join("|", finishArgs.OutputMessage.ToArray());
                Console.WriteLine($"finishArgsnew OutputMessage:{outputString}");

                FinishHandler?.Invoke(this, finishArgs);
            }
            catch (Exception ex)
            {
                if (FinishHandler != null && _statusModel == null)
                {
                    _statusModel.Status = CLIStatus.Failed;
                    var finishArgs = new CLIFinishHandler()
                    {
                        ResultCode = CLIStatus.Failed,
                        StatusModel = _statusModel
                    };

                    FinishHandler?.Invoke(this, finishArgs);
                }
            }
        }
    
    }
}
