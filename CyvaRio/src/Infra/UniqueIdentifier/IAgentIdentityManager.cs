/*
 * Handles agent identity: creates the settings file from agent, account, installation,
 * environment, customer and folder values, or generates a new agent id and returns the resulting
 * settings.
 */
using static CyvaRio.Settings.InitialSettingsBuilder;
using CyvaRio.Settings.Repository;

namespace CyvaRio.Infra.UniqueIdentifier;

public interface IAgentIdentityManager
{
    /// <summary>
    /// Customer and folder ids come in as strings here, while IAgentSettings exposes them as
    /// nullable longs.
    /// </summary>
    Task<CreateSettingsFileResult> InitSettingsFileAsync(string agentId,
        string encryptedAccountId, string accountAgentInstallationId, string environment, string customerId,
        string folderId);

    Task<AgentSettingsDto> GenerateNewAgentIdAsync(bool fromCli = false);
}
