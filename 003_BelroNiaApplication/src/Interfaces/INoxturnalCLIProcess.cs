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

    Task<ValueTask> BuildWorkItem(CancellationToken token);
    ProcessStartInfo GenerateStartInfo();

    event EventHandler<FinishHandlerArgs>? FinishHandler;
    Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken token);

    string Path { get; set; }
    DateTime DateAdded { get; set; }
    int? ErrorStatus { get; set; }
    string? ErrorMessage { get; set; }
    int RetryProcessCount { get; set; }
}
