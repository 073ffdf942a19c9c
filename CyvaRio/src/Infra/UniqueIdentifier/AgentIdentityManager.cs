using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.Encryption;
using CyvaRio.Settings;
using CyvaRio.Settings.Recovery;
using CyvaRio.Settings.Repository;
using CyvaRio.V1Agent;
using static CyvaRio.Settings.InitialSettingsBuilder;

namespace CyvaRio.Infra.UniqueIdentifier;

/// <summary>
/// Writes the agent identity: the settings file, the legacy V1 settings and the recovery copy.
/// Platforms supply how a new agent id is generated.
/// </summary>
public abstract class AgentIdentityManager : IAgentIdentityManager
{
    private readonly IInitialSettingsBuilder _initialSettingsBuilder;
    private readonly IAgentCleanupManager _agentCleanupManager;
    private readonly IV1AgentSettingsManager _v1AgentSettingsManager;
    private readonly ICryptographer _cryptographer;
    private readonly IAgentSettingsRecovery _settingsRecovery;
    private readonly ILogger _logger;

    protected AgentIdentityManager(
        IInitialSettingsBuilder initialSettingsBuilder,
        IAgentCleanupManager agentCleanupManager,
        IV1AgentSettingsManager v1AgentSettingsManager,
        ICryptographer cryptographer,
        IAgentSettingsRecovery settingsRecovery,
        ILogger logger)
    {
        _initialSettingsBuilder = initialSettingsBuilder;
        _agentCleanupManager = agentCleanupManager;
        _v1AgentSettingsManager = v1AgentSettingsManager;
        _cryptographer = cryptographer;
        _settingsRecovery = settingsRecovery;
        _logger = logger;
    }

    public async Task<CreateSettingsFileResult> InitSettingsFileAsync(string agentId, string encryptedAccountId,
        string accountAgentInstallationId, string environment, string customerId, string folderId)
    {
        try
        {
            var (result, settings) = await _initialSettingsBuilder.CreateSettingsFile(agentId, encryptedAccountId,
                accountAgentInstallationId, environment, customerId, folderId);

            // No settings are written for an account id that does not decrypt.
            if (settings is null)
            {
                return result;
            }

            await UpdateLegacySettings(settings);
            // A new identity replaces the whole recovery copy; a rerun over the same identity
            // refreshes it.
            _settingsRecovery.WriteRecoverySettings(settings, deleteExisting: result == CreateSettingsFileResult.Success);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed initializing the agent settings file");
            return CreateSettingsFileResult.UnknownError;
        }
    }

    public abstract Task<AgentSettingsDto> GenerateNewAgentIdAsync(bool fromCli = false);

    /// <summary>
    /// Removes what belongs to the previous identity: its packages and certificates, and its data
    /// folder unless shouldCleanupMachineIdFile is false.
    /// </summary>
    protected void CleanupPreviousInstallation(bool shouldCleanupMachineIdFile)
    {
        _logger.LogInformation("Cleaning up the previous installation");
        _agentCleanupManager.DeletePackages();
        _agentCleanupManager.DeleteCertificates();

        if (shouldCleanupMachineIdFile)
        {
            _agentCleanupManager.DeleteData();
        }
    }

    /// <summary>
    /// The V1 settings keep the account id and agent id in plain text.
    /// </summary>
    protected async Task UpdateLegacySettings(AgentSettingsDto settings)
    {
        await _v1AgentSettingsManager.Initialize(new V1AgentSettings
        {
            AccountId = _cryptographer.Decrypt(settings.AccountId),
            AgentId = _cryptographer.Decrypt(settings.AgentId)
        });
    }
}
