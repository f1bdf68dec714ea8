using BelroNia.Application.Logic;

using System.Diagnostics;

namespace BelroNia.Application.Interfaces
{
    public interface INoxturnalCLIProcess
    {
        string Path { get; set; }

        DateTime DateAdded { get; set; }

        int? ErrorStatus { get; set; }

        string ErrorMessage { get; set; }

        /// <summary>
        /// Number of times the process has been retried after a failure.
        /// </summary>
        int RetryProcessCount { get; set; }

        event EventHandler<LoadingConfigFinishArgs> LoadingConfigFinish;

        event EventHandler<FinishHandlerArgs> FinishHandler;

        /// <summary>
        /// Create the values for the start info process for lorvitor
        /// </summary>
        ProcessStartInfo GenerateStartInfo();

        /// <summary>
        /// Returns a ValueTask wrapped in a Task, so callers must await both.
        /// </summary>
        Task<ValueTask> BuildWorkItem(CancellationToken token);

        /// <summary>
        /// Contains the running process for running 
        /// </summary>
        /// <returns>Task</returns>
        Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken token);

        bool LoadingConfig { get; set; }
    }
}
