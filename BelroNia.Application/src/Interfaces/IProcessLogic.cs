using BelroNia.Application.Models;

using System.Diagnostics;

namespace BelroNia.Application.Interfaces
{
    public interface IProcessLogic
    {
        event EventHandler<LoadingStepCLIArgs> LoadingConfigFinish;

        event EventHandler<CLIFinishHandler> FinishHandler;

        /// <summary>
        /// Create the values for the start info process for lorvitor
        /// </summary>
        ProcessStartInfo GenerateStartInfo();

        /// <returns>Task</returns>
        Task BuildWorkItem(CancellationTokenSource token);

        /// <summary>
        /// Contains the running process for running
        /// </summary>
        /// <returns>Task</returns>
        Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationTokenSource token);
    }
}
