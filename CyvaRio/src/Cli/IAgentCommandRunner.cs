/*
 * Each CLI command runs asynchronously and resolves to an integer process exit code.
 */
using CommandLine;

namespace CyvaRio.Cli;

/// <summary>
/// All CLI commands.
/// </summary>
public interface IAgentCommandRunner
{
    ValueTask<int> RunVersionCommandAndReturnExitCodeAsync();

    ValueTask<int> RunEnvironmentCommandAndReturnExitCodeAsync();

    /// <summary>
    /// Every value, including customerId and folderId, is passed as a string, so any parsing into
    /// numbers happens inside the command.
    /// </summary>
    ValueTask<int> RunInitSettingsFileAndReturnExitCodeAsync(string agentId,
                                                             string encryptedAccountId,
                                                             string accountAgentInstallationId,
                                                             string environment,
                                                             string customerId,
                                                             string folderId);

    /// <summary>
    /// Uses the CommandLine library's parser result and its errors to produce the help output.
    /// </summary>
    ValueTask<int> RunHelpCommandAndReturnExitCodeAsync<T>(ParserResult<T> parserResult,
                                                           IEnumerable<Error> errors);

    ValueTask<int> RunHealthCheckCommandAndReturnExitCodeAsync();

    /// <summary>
    /// Takes a delay in minutes plus a cancellation token, and it is the only command here that
    /// accepts a token.
    /// </summary>
    ValueTask<int> RunUninstallCommandAndReturnExitCodeAsync(int delayInMinutes, CancellationToken cancellationToken);

    ValueTask<int> RunNewAgentIdCommandAndReturnExitCodeAsync();

    ValueTask<int> RunRestartServiceCommandAndReturnExitCodeAsync();
}
