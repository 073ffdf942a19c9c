/*
 * Runs a terminal command and returns a string result; the working directory, the throw-on-error
 * flag and the timeout are optional.
 */
namespace CyvaRio.Infra.Terminal;

public interface ITerminalService
{
    Task<string> ExecuteCommandAsync(
        string command,
        CancellationToken cancellationToken,
        string? workingDirectory = null,
        bool throwOnError = false,
        TimeSpan? timeout = null);
}
