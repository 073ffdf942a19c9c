/*
 * Starts the shell process and collects standard output and error. It waits for exit under the
 * caller's token combined with an optional timeout, and returns standard output as the result.
 */
using System.Diagnostics;

namespace CyvaRio.Infra.Terminal;

/// <summary>
/// Runs a command through the platform shell named by FileName, with the command placed into
/// ArgumentsFormat. A non-zero exit code or a timeout throws only when throwOnError is set.
/// </summary>
public abstract class TerminalServiceBase : ITerminalService
{
    public abstract string FileName { get; }

    public abstract string ArgumentsFormat { get; }

    public async Task<string> ExecuteCommandAsync(
        string command,
        CancellationToken cancellationToken,
        string? workingDirectory = null,
        bool throwOnError = false,
        TimeSpan? timeout = null)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = FileName,
            Arguments = string.Format(ArgumentsFormat, command),
            WorkingDirectory = workingDirectory ?? string.Empty,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process.Start();
        // Both streams are read while the process runs, so a full pipe buffer cannot block the
        // child before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout is not null)
        {
            // Without a timeout, only the caller's token can end the wait early.
            timeoutCts.CancelAfter(timeout.Value);
        }

        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree. A caller cancellation is then rethrown, so
            // only a timeout goes on below.
            process.Kill(true);
            cancellationToken.ThrowIfCancellationRequested();

            if (throwOnError)
            {
                throw new TimeoutException($"Command timed out after {timeout}: {command}");
            }

            // After the kill the streams close, so this returns whatever output was written before
            // the timeout.
            return await output;
        }

        // A non-zero exit without throwOnError still returns standard output. Standard error is
        // awaited only for the exception message.
        if (process.ExitCode != 0 && throwOnError)
        {
            throw new InvalidOperationException($"Command failed with exit code {process.ExitCode}: {command}. {await error}");
        }

        return await output;
    }
}
