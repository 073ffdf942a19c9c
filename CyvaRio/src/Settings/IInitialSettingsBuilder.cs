/*
 * Creates the initial settings file from identity values and returns both the creation result and
 * the settings object that was built.
 */
using static CyvaRio.Settings.InitialSettingsBuilder;
using CyvaRio.Settings.Repository;

namespace CyvaRio.Settings;

public interface IInitialSettingsBuilder
{
    /// <summary>
    /// Takes the same inputs as IAgentIdentityManager.InitSettingsFileAsync but also returns the
    /// AgentSettingsDto with the result.
    /// </summary>
    ValueTask<(CreateSettingsFileResult createSettingsFileResult, AgentSettingsDto agentSettingsDto)> CreateSettingsFile(string agentId,
        string encryptedAccountId, string accountAgentInstallationId, string environment, string customerId,
        string folderId);
}
