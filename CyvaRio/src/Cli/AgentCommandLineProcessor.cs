/*
 * Turns the raw arguments into one of the agent's verbs and hands the work to the command runner,
 * whose exit code it returns. Both entry points build a fresh parser from CreateParser.
 */
using CommandLine;
using CyvaRio.Cli.Options;

namespace CyvaRio.Cli;

/// <summary>
/// Parses the verbs of Cli/Options and runs the matching command; a parse failure, "help" and
/// "--help" show the help text.
/// </summary>
public class AgentCommandLineProcessor : IAgentCommandLineProcessor
{
    private readonly IAgentCommandLineArgs _agentCommandLineArgs;
    private readonly IAgentCommandRunner _agentCommandRunner;

    public AgentCommandLineProcessor(IAgentCommandLineArgs agentCommandLineArgs, IAgentCommandRunner agentCommandRunner)
    {
        _agentCommandLineArgs = agentCommandLineArgs;
        _agentCommandRunner = agentCommandRunner;
    }

    // The runner prints help and errors itself, and "help", "--help" and "--version" are verbs or
    // aliases here rather than the library's built-in handling.
    private static Parser CreateParser() => new(settings =>
    {
        settings.HelpWriter = null;
        settings.AutoHelp = false;
        settings.AutoVersion = false;
    });

    /// <summary>
    /// Parses the arguments as the single option type T. When they fail to parse, the result is
    /// default, which is null for the option classes.
    /// </summary>
    public T ProcessArgs<T>() where T : IAgentOptions =>
        CreateParser().ParseArguments<T>(_agentCommandLineArgs.Args) is Parsed<T> parsed ? parsed.Value : default;

    public async ValueTask<int> RunCliCommand(CancellationToken stoppingToken)
    {
        // Seven verbs are tried. The parsed type picks the matching lambda in MapResult below.
        var parserResult = CreateParser().ParseArguments<VersionOptions, EnvironmentOptions, InitSettingsOptions,
            HealthCheckOptions, UninstallOptions, NewAgentIdOptions, RestartServiceOptions>(_agentCommandLineArgs.Args);

        return await parserResult.MapResult(
            (VersionOptions _) => _agentCommandRunner.RunVersionCommandAndReturnExitCodeAsync(),
            (EnvironmentOptions _) => _agentCommandRunner.RunEnvironmentCommandAndReturnExitCodeAsync(),
            (InitSettingsOptions options) => _agentCommandRunner.RunInitSettingsFileAndReturnExitCodeAsync(options.AgentId,
                options.AccountId, options.AccountAgentInstallationId, options.Environment, options.CustomerId, options.FolderId),
            (HealthCheckOptions _) => _agentCommandRunner.RunHealthCheckCommandAndReturnExitCodeAsync(),
            (UninstallOptions options) => _agentCommandRunner.RunUninstallCommandAndReturnExitCodeAsync(options.Delay, stoppingToken),
            (NewAgentIdOptions _) => _agentCommandRunner.RunNewAgentIdCommandAndReturnExitCodeAsync(),
            (RestartServiceOptions _) => _agentCommandRunner.RunRestartServiceCommandAndReturnExitCodeAsync(),
            errors => _agentCommandRunner.RunHelpCommandAndReturnExitCodeAsync(parserResult, errors));
    }
}
