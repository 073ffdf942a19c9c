/*
 * Fills the shared AgentSettings object from the settings repository or, when Read returns null,
 * from the recovery settings, whose identity fields seed a new settings object. Initialize does
 * that load and sets the Serilog level switch from the result. If neither source gives settings,
 * it logs an error and changes nothing. UpdateSettings lays each non-null value the server sent
 * over the current settings, writes them, swaps them into AgentSettings, resets the log level and
 * then publishes AgentSettingsUpdated. A semaphore lets only one update run at a time; Initialize
 * does not take it.
 */
using CyvaRio.Infra.Eventing;
using CyvaRio.Settings.Models;
using CyvaRio.Settings.Recovery;
using CyvaRio.Settings.Repository;
using Serilog.Core;

namespace CyvaRio.Settings;

/// <summary>
/// Loads the settings file into AgentSettings, restoring it from the recovery copy when it is gone,
/// and merges the settings the server sends into it.
/// </summary>
internal class AgentSettingsManager : IAgentSettingsManager
{
    private readonly AgentSettings _agentSettings;
    private readonly IAgentSettingsRepository _agentSettingsRepository;
    private readonly IAgentSettingsRecovery _agentSettingsRecovery;
    private readonly IEventAggregator _eventAggregator;
    private readonly LoggingLevelSwitch _loggingLevelSwitch;
    private readonly ILogger<AgentSettingsManager> _logger;
    /// <summary>
    /// Serializes UpdateSettings calls, so two server updates cannot read the same base settings
    /// and have the later write drop the earlier one's changes.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public AgentSettingsManager(IAgentSettings agentSettings,
        IAgentSettingsRepository agentSettingsRepository,
        IAgentSettingsRecovery agentSettingsRecovery,
        IEventAggregator eventAggregator,
        LoggingLevelSwitch loggingLevelSwitch,
        ILogger<AgentSettingsManager> logger)
    {
        // The cast requires the injected IAgentSettings to be the concrete AgentSettings, because
        // its Settings setter is needed; any other implementation throws InvalidCastException here
        // at construction.
        _agentSettings = (AgentSettings)agentSettings;
        _agentSettingsRepository = agentSettingsRepository;
        _agentSettingsRecovery = agentSettingsRecovery;
        _eventAggregator = eventAggregator;
        _loggingLevelSwitch = loggingLevelSwitch;
        _logger = logger;
    }

    /// <summary>
    /// From the command line a recovered copy is only used, never written back.
    /// </summary>
    public async ValueTask Initialize(bool fromCli = false)
    {
        // Recover runs only when Read returns null, so an existing settings file is never replaced
        // by the recovery copy.
        var settings = await _agentSettingsRepository.Read() ?? await Recover(fromCli);
        if (settings is null)
        {
            _logger.LogError("No agent settings could be loaded or recovered");
            return;
        }

        _agentSettings.Settings = settings;
        _loggingLevelSwitch.MinimumLevel = _agentSettings.LogVerbosity;
    }

    private async ValueTask<AgentSettingsDto> Recover(bool fromCli)
    {
        var recovered = _agentSettingsRecovery.ReadRecoverySettings();
        if (recovered is null)
        {
            return null;
        }

        _logger.LogWarning("Settings file is missing or invalid, restoring it from the recovery settings");
        // Only these six identity fields come from the recovery copy; status, commands, keys and
        // verbosity are left unset until the server's settings arrive through UpdateSettings.
        var settings = new AgentSettingsDto
        {
            AccountId = recovered.AccountId,
            AccountAgentInstallationId = recovered.AccountAgentInstallationId,
            AgentId = recovered.AgentId,
            Environment = recovered.Environment,
            CustomerId = recovered.CustomerId,
            FolderId = recovered.FolderId
        };

        if (!fromCli)
        {
            await _agentSettingsRepository.Write(settings);
        }

        return settings;
    }

    /// <summary>
    /// Values the server leaves out keep what the settings already hold.
    /// </summary>
    public async ValueTask UpdateSettings(AgentSettingsReceived agentSettingsReceived)
    {
        await _semaphore.WaitAsync();
        try
        {
            // Prefers the in-memory settings, then the file, then an empty object, so an update
            // always has something to merge into even if Initialize loaded nothing.
            var settings = _agentSettings.Settings ?? await _agentSettingsRepository.Read() ?? new AgentSettingsDto();

            // Each field keeps its current value when the server sent null: a reply with only
            // Status set changes Status and writes every other field back as it was.
            settings.Status = agentSettingsReceived.Status ?? settings.Status;
            // Only null is skipped, so an empty command collection from the server does replace
            // the stored list.
            settings.RecurringCommands = agentSettingsReceived.RecurringCommands?.ToList() ?? settings.RecurringCommands;
            settings.PubnubSettings = agentSettingsReceived.PubNubSettings ?? settings.PubnubSettings;
            settings.PublicKey = agentSettingsReceived.CommandsSignaturePublicKey ?? settings.PublicKey;
            settings.Environment = agentSettingsReceived.Environment ?? settings.Environment;
            settings.LogVerbosity = agentSettingsReceived.LogVerbosity ?? settings.LogVerbosity;
            settings.CustomerId = agentSettingsReceived.CustomerId ?? settings.CustomerId;
            settings.FolderId = agentSettingsReceived.FolderId ?? settings.FolderId;
            settings.IotWatchdogEnabled = agentSettingsReceived.IotWatchdogEnabled ?? settings.IotWatchdogEnabled;
            settings.UninstallPreventionEnabled = agentSettingsReceived.UninstallPreventionEnabled ?? settings.UninstallPreventionEnabled;

            // If Write throws, the assignment, the log level change and the event below are
            // skipped, while finally still releases the semaphore.
            await _agentSettingsRepository.Write(settings);
            _agentSettings.Settings = settings;
            _loggingLevelSwitch.MinimumLevel = _agentSettings.LogVerbosity;
            _logger.LogInformation("Agent settings updated, status: {Status}, environment: {Environment}", settings.Status, settings.Environment);
        }
        finally
        {
            _semaphore.Release();
        }

        // Published after the semaphore is released, so a handler that itself calls UpdateSettings
        // does not wait forever on the non-reentrant SemaphoreSlim.
        await _eventAggregator.Publish(new AgentSettingsUpdated());
    }
}
