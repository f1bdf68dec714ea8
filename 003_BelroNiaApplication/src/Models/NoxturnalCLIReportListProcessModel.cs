using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Types;
using System;
using System.Diagnostics;

namespace BelroNia.Application.Models;

public partial class NoxturnalCLIReportListProcessModel : INoxturnalCLIProcess
{
    public bool Process { get; set; }

    public bool LoadingConfig { get; set; }

    public event EventHandler<LoadingConfigFinishArgs> LoadingConfigFinish;
    public event EventHandler<FinishHandlerArgs>? FinishHandler;

    public string Path { get; set; }
    public DateTime DateAdded { get; set; }
    public int? ErrorStatus { get; set; }

    public string? ErrorMessage { get; set; }

    public int RetryProcessCount { get; set; }
}
