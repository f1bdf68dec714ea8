/*
 * Runs the command-line tool on the recording at Path, collects each line it writes to standard
 * output, and then raises FinishHandler with Finished for exit code 0 or Failed otherwise.
 * BuildWorkItem drives the run, GenerateStartInfo builds the command, and RunProcessAsync fills
 * OutputMessage and returns the exit code.
 */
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

    /// <summary>
    /// Never cleared here, so a second run on the same instance appends to the earlier output.
    /// </summary>
    public List<string> OutputMessage { get; } = new List<string>();

    public async Task<ValueTask> BuildWorkItem(CancellationToken token)
    {
        var exitCode = await RunProcessAsync(GenerateStartInfo(), token);
        // Null on success; otherwise it holds the nonzero exit code, for example 3.
        ErrorStatus = exitCode == 0 ? null : exitCode;
        FinishHandler?.Invoke(this, new Logic.FinishHandlerArgs()
        {
            ResultCode = exitCode == 0 ? RecordProgress.Finished : RecordProgress.Failed,
            OutputMessage = OutputMessage
        });
        return ValueTask.CompletedTask;
    }

    public ProcessStartInfo GenerateStartInfo()
    {
        // Path is quoted so that spaces in it stay within one argument.
        return new ProcessStartInfo("LorvitorCmd.exe", $" /lorvitor /recording \"{Path}\" /preferences")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
    }

    public async Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken token)
    {
        using var process = System.Diagnostics.Process.Start(startInfo)!;
        string? line;
        // Output is read to its end before waiting for exit, so a full output pipe cannot stall
        // the child process.
        while ((line = await process.StandardOutput.ReadLineAsync(token)) != null)
        {
            OutputMessage.Add(line);
        }
        await process.WaitForExitAsync(token);
        return process.ExitCode;
    }
}
