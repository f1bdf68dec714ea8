using BelroNia.Application.Logic;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BelroNia.Application.Interfaces;

public interface INoxturnalCLIProcess
{
    bool Process { get; set; }
    bool LoadingConfig { get; set; }

    event EventHandler<LoadingConfigFinishArgs> LoadingConfigFinish;

    /// <summary>
    /// Returns a ValueTask wrapped in a Task, so callers must await both.
    /// </summary>
    Task<ValueTask> BuildWorkItem(CancellationToken token);
    /// <summary>
    /// Create the values for the start info process for lorvitor
    /// </summary>
    ProcessStartInfo GenerateStartInfo();

    event EventHandler<FinishHandlerArgs>? FinishHandler;
    /// <summary>
    /// Contains the running process for running 
    /// </summary>
    /// <returns>Task</returns>
    Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken token);

    string Path { get; set; }
    DateTime DateAdded { get; set; }
    int? ErrorStatus { get; set; }
    string? ErrorMessage { get; set; }
    /// <summary>
    /// Number of times the process has been retried after a failure.
    /// </summary>
    int RetryProcessCount { get; set; }
}
