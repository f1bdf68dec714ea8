/*
 * Adds an awaitable wait for a process to exit and a check of whether a process id is still live.
 */
using System.Diagnostics;

namespace BelroNia.Application.Extensions;

public static class ProcessExtension
{
    public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
    {
        if (process.HasExited)
            return Task.CompletedTask;

        var tcs = new TaskCompletionSource<object>();
        process.EnableRaisingEvents = true;
        // The Exited handler is attached only after raising events is enabled, and it completes
        // the task with a null result.
        process.Exited += (sender, args) => tcs.TrySetResult(null);

        // A default token can never be cancelled, so it is not registered. Cancelling any other
        // token ends the returned task as cancelled, but the process keeps running.
        if (cancellationToken != default)
            cancellationToken.Register(() => tcs.TrySetCanceled());

        // HasExited is checked again after subscribing, so an exit that happens between the first
        // check and the subscription still gives a completed task.
        return process.HasExited ? Task.CompletedTask : tcs.Task;
    }
    public static bool IsRunning(this Process process)
    {
        if (process == null)
        {
            throw new ArgumentNullException("process");
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and that case
            // counts as not running.
            Process.GetProcessById(process.Id);
        }
        catch (ArgumentException)
        {
            return false; // Process is not running
        }

        return true; // Process is running
    }
}
