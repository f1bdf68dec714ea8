using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;
using BelroNia.Application.Types;

namespace BelroNia.Application.Logic
{
    /// <summary>
    /// One run of the tool for the report list or a report. LoadingConfigFinish (step 1) hands on
    /// the output lines once the tool has ended, then FinishHandler reports the result.
    /// </summary>
    public class ProcessCLILogic : ProcessBaseLogic
    {
        public event EventHandler<LoadingStepCLIArgs>? LoadingConfigFinish;
        public event EventHandler<CLIFinishHandler>? FinishHandler;

        public ProcessCLILogic(string cmdPath, IStatusModel statusModel, IPathConstants pathConstants, int timeoutInMilliSeconds) : base(cmdPath, statusModel, pathConstants, timeoutInMilliSeconds)
        {
        }

        public override async Task BuildWorkItem()
        {
            _statusModel.Status = CLIStatus.InProgress;
            var result = (CLIStatus)await RunProcessAsync(GenerateStartInfo());
            _statusModel.Status = result;

            LoadingConfigFinish?.Invoke(this, new LoadingStepCLIArgs() { Step = 1, Messages = NoxturnalOutputMessage });
            FinishHandler?.Invoke(this, new CLIFinishHandler()
            {
                ResultCode = result,
                StatusModel = _statusModel,
                OutputMessage = NoxturnalOutputMessage
            });
        }
    }
}
