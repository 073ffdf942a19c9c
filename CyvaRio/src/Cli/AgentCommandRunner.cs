/*
 * Runs each command-line verb of the agent and turns its outcome into a process exit code, where 0
 * means success and 1 or 2 mean failure. Most commands hand the work to one injected collaborator
 * (identity manager, settings repository, scheduler or service controller) and print a one-line
 * result to the console. Some commands catch exceptions and print a message, but which exception
 * types are caught differs from command to command. The help command builds its text from the
 * parser result and strips error and verb lines when help was asked for through the help verb.
 */
using System.Linq;
using CyvaRio.Apis;
using CyvaRio.Cli.HealthCheck;
using CyvaRio.Infra.Communication;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Infra.Service;
using CyvaRio.Infra.UniqueIdentifier;
using CyvaRio.Settings;
using CyvaRio.Settings.Repository;
using CommandLine;
using CommandLine.Text;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Cli;

public class AgentCommandRunner : IAgentCommandRunner
{
    private readonly IAgentSettings _agentSettings;
    private readonly IEnumerable<IHealthCheck> _healthChecks;
    private readonly IAgentSettingsRepository _agentSettingsRepository;
    private readonly IPlatformScheduler _platformScheduler;
    private readonly IAgentIdentityManager _agentIdentityManager;
    private readonly IAgentServiceController _agentServiceController;
    private readonly ILogger<AgentCommandRunner> _logger;

    public AgentCommandRunner(IAgentSettings agentSettings,
                              IAgentSettingsRepository agentSettingsRepository,
                              IEnumerable<IHealthCheck> healthChecks,
                              IPlatformScheduler platformScheduler,
                              IAgentIdentityManager agentIdentityManager,
                              IAgentServiceController agentServiceController,
                              ILogger<AgentCommandRunner> logger)
    {
        _agentSettings = agentSettings;
        _healthChecks = healthChecks;
        _platformScheduler = platformScheduler;
        _agentSettingsRepository = agentSettingsRepository;
        _agentIdentityManager = agentIdentityManager;
        _agentServiceController = agentServiceController;
        _logger = logger;
    }

    /// <summary>
    /// Passes the arguments unchanged to the identity manager and maps its result to an exit code.
    /// An already existing file counts as success (0), an invalid account id gives 2, and an
    /// unknown error or any other enum value gives 1. Exceptions from the identity manager are not
    /// caught here.
    /// </summary>
    public async ValueTask<int> RunInitSettingsFileAndReturnExitCodeAsync(string? agentId,
                                                                           string? encryptedAccountId,
                                                                           string? accountAgentInstallationId,
                                                                           string? environment,
                                                                           string? customerId,
                                                                           string? folderId)
    {
        _logger.LogInformation("RunInitSettingsFile with arguments: {AgentId}, {EncryptedAccountId}, {Environment}, {CustomerId}, {FolderId}",
                               agentId,
                               encryptedAccountId,
                               environment,
                               customerId,
                               folderId);

        var result = await _agentIdentityManager.InitSettingsFileAsync(agentId,
                                                                       encryptedAccountId,
                                                                       accountAgentInstallationId,
                                                                       environment,
                                                                       customerId,
                                                                       folderId);
        return result switch
        {
            InitialSettingsBuilder.CreateSettingsFileResult.Success => 0,
            InitialSettingsBuilder.CreateSettingsFileResult.FileAlreadyExists => 0,
            InitialSettingsBuilder.CreateSettingsFileResult.InvalidAccountId => 2,
            InitialSettingsBuilder.CreateSettingsFileResult.UnknownError => 1,
            _ => 1
        };
    }

    /// <summary>
    /// Prints help for any parse outcome and returns 0, even when parsing failed with errors.
    /// </summary>
    public ValueTask<int> RunHelpCommandAndReturnExitCodeAsync<T>(ParserResult<T> parserResult,
                                                                  IEnumerable<Error> errors)
    {
        var helpText = GenerateHelpText(parserResult);
        Console.WriteLine(GenerateHelpTextOutput(helpText, errors));
        return ValueTask.FromResult(0);
    }

    public ValueTask<int> RunVersionCommandAndReturnExitCodeAsync()
    {
        // Any exception while reading the version prints a generic message and returns 1.
        try
        {
            Console.WriteLine(_agentSettings.Version);
            return ValueTask.FromResult(0);
        }
        catch
        {
            Console.WriteLine("An unexpected error occurred");
        }

        return ValueTask.FromResult(1);
    }

    /// <summary>
    /// A null settings object or a null, empty or whitespace environment gives 1 with its own
    /// message. Any exception during the read also gives 1.
    /// </summary>
    public async ValueTask<int> RunEnvironmentCommandAndReturnExitCodeAsync()
    {
        try
        {
            var settings = await _agentSettingsRepository.Read();
            if (string.IsNullOrWhiteSpace(settings?.Environment))
            {
                Console.WriteLine("Error occurred: Could not read environment from the agent settings file");
                return 1;
            }

            Console.WriteLine(settings.Environment);
            return 0;
        }
        catch
        {
            Console.WriteLine("An unexpected error occurred");
        }

        return 1;
    }

    private HelpText GenerateHelpText<T>(ParserResult<T> parserResult)
    {
        return HelpText.AutoBuild(parserResult,
                                  h =>
                                  {
                                      h.Heading = $"CyvaRio {_agentSettings.Version}";
                                      h.Copyright = $"Copyright (c) {DateTime.Now.Year} Galromex networks";

                                      h.AddPreOptionsLine("Usage: CyvaRio.exe [options]");
                                      h.AutoVersion = false;
                                      h.AdditionalNewLineAfterOption = false;
                                      return HelpText.DefaultParsingErrorsHandler(parserResult, h);
                                  },
                                  e => e,
                                  verbsIndex: true);
    }

    private static string GenerateHelpTextOutput(HelpText helpText,
                                                 IEnumerable<Error> errors)
    {
        // A bad-verb token of "help" or "--help" is treated as a help request. Any line containing
        // "ERROR(S)" or "Verb", anywhere and ignoring case, is then dropped: a line "ERROR(S):"
        // goes, and so would an option text containing "verbose".
        if (errors.Any(e => e is BadVerbSelectedError { Token: "help" or "--help" }))
        {
            string[] removedLinesKeys = ["ERROR(S)", "Verb"];
            // Splitting with StringSplitOptions.None keeps empty lines, so the blank spacing in
            // the help survives the rejoin.
            return string.Join(Environment.NewLine,
                               helpText.ToString()
                                       .Split([Environment.NewLine], StringSplitOptions.None)
                                       .Where(line => !removedLinesKeys.Any(key => line.Contains(key, StringComparison.OrdinalIgnoreCase))));
        }

        return helpText.ToString();
    }

    /// <summary>
    /// Runs every injected check in ascending Order, so with the checks shown the settings file (1)
    /// comes first, then legacy settings (2), the server (3) and the runtime (4). Exceptions thrown
    /// by a check are not caught here. The exit code is 0 even when some statuses are unhealthy.
    /// </summary>
    public async ValueTask<int> RunHealthCheckCommandAndReturnExitCodeAsync()
    {
        foreach (var healthCheck in _healthChecks.OrderBy(hc => hc.Order))
        {
            Console.WriteLine($"Running health check: {healthCheck.Name}, {healthCheck.Description}");
            var healthStatuses = await healthCheck.Execute();
            foreach (var healthStatus in healthStatuses)
            {
                // Each status line prints green when healthy and red otherwise.
                Console.ForegroundColor = healthStatus.IsHealthy
                    ? ConsoleColor.Green
                    : ConsoleColor.Red;

                Console.WriteLine(healthStatus.Message);
            }

            // Resetting after each check keeps the next heading from printing in the last status
            // colour.
            Console.ForegroundColor = ConsoleColor.White;
        }

        return 0;
    }

    /// <summary>
    /// The delay is converted to minutes, so 5 becomes a five-minute TimeSpan. A false result from
    /// the scheduler falls through to the failure message. Only NotImplementedException is caught,
    /// so any other exception reaches the caller.
    /// </summary>
    public async ValueTask<int> RunUninstallCommandAndReturnExitCodeAsync(int delayInMinutes,
                                                                           CancellationToken cancellationToken)
    {
        try
        {
            if (await _platformScheduler.TryScheduleCyvaRioUninstallWithDelay(TimeSpan.FromMinutes(delayInMinutes),
                                                                                 cancellationToken))
            {
                Console.WriteLine("Uninstallation scheduled.");
                return 0;
            }
        }
        catch (NotImplementedException)
        {
            Console.WriteLine("Uninstallation using the CLI is not yet supported on this platform.");
            return 1;
        }

        Console.WriteLine("Failed to schedule uninstallation.");
        return 1;
    }

    public async ValueTask<int> RunNewAgentIdCommandAndReturnExitCodeAsync()
    {
        try
        {
            await _agentIdentityManager.GenerateNewAgentIdAsync(true);
            Console.WriteLine("New agent ID generated successfully.");
            return 0;
        }
        catch (NotImplementedException)
        {
            Console.WriteLine("Generating new agent ID is not yet supported on this platform.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"An unexpected error occurred: {ex.Message}");
        }

        return 1;
    }

    public async ValueTask<int> RunRestartServiceCommandAndReturnExitCodeAsync()
    {
        try
        {
            await _agentServiceController.RestartAsync();
            Console.WriteLine("CyvaRio service restarted successfully.");
            return 0;
        }
        catch (NotImplementedException)
        {
            Console.WriteLine("Restarting the service is not supported on this platform.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart the CyvaRio service");
            Console.WriteLine($"An unexpected error occurred: {ex.Message}");
        }
        return 1;
    }
}
