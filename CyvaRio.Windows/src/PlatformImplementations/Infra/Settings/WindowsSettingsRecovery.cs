/*
 * Stores the agent's recovery settings as string values under one local machine registry key and
 * reads them back. WriteRecoverySettings copies a settings DTO's identifiers and environment,
 * writing CustomerId and FolderId as decimal text. ReadRecoverySettings parses that text back into
 * nullable longs. Both methods share only the key path, and both catch registry exceptions and log
 * them instead of throwing.
 */
using CyvaRio.Settings.Recovery;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Settings;

[System.Runtime.Versioning.SupportedOSPlatform("Windows")]
public class WindowsSettingsRecovery : IAgentSettingsRecovery
{
    private readonly ILogger<WindowsSettingsRecovery> _logger;

    public WindowsSettingsRecovery(ILogger<WindowsSettingsRecovery> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Any registry failure is logged and reported as null, the same result as a missing key.
    /// </summary>
    public AgentRecoveredSettingsDto? ReadRecoverySettings()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GALROMEX Networks\Agent");
            if (key is null)
            {
                _logger.LogInformation("Recovery settings registry key not found.");
                return null;
            }

            _logger.LogInformation("Restoring recovery settings from registry.");

            // A missing or non-string value becomes null. CustomerId and FolderId are null unless
            // the stored text parses as a long, for example "42" gives 42, while "abc" or an
            // absent value gives null.
            return new AgentRecoveredSettingsDto
            {
                AccountId = key.GetValue("AccountId") as string,
                AccountAgentInstallationId = key.GetValue("AccountAgentInstallationId") as string,
                AgentId = key.GetValue("AgentId") as string,
                Environment = key.GetValue("Environment") as string,
                CustomerId = long.TryParse(key.GetValue("CustomerId") as string, out var customerId) ? customerId : null,
                FolderId = long.TryParse(key.GetValue("FolderId") as string, out var folderId) ? folderId : null
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore recovery settings from registry.");
            return null;
        }
    }

    public void WriteRecoverySettings(CyvaRio.Settings.Repository.AgentSettingsDto settings, bool deleteExisting = false)
    {
        // Silently skips writing unless AccountId, AgentId and Environment are all non-blank; a
        // null settings object is skipped the same way.
        if (string.IsNullOrWhiteSpace(settings?.AccountId) ||
            string.IsNullOrWhiteSpace(settings?.AgentId) ||
            string.IsNullOrWhiteSpace(settings?.Environment))
        {
            return;
        }

        try
        {
            // Without deleteExisting, values not written below (such as an old CustomerId or
            // FolderId) stay in the key.
            if (deleteExisting)
            {
                // Because throwOnMissingSubKey is false, a first write with deleteExisting does
                // not fail when the key is absent.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GALROMEX Networks\Agent", throwOnMissingSubKey: false);
                _logger.LogInformation("Existing recovery settings deleted from registry.");
            }

            // Opens the key writable, creating it if needed. After a delete above, it starts
            // empty.
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GALROMEX Networks\Agent", true);
            // All write failures are caught below and only logged.
            key!.SetValue("AccountId", settings.AccountId);
            if (settings.AccountAgentInstallationId is not null)
            {
                key.SetValue("AccountAgentInstallationId", settings.AccountAgentInstallationId);
            }
            key.SetValue("AgentId", settings.AgentId);
            key.SetValue("Environment", settings.Environment);
            if (settings.CustomerId.HasValue)
            {
                // Written as text rather than a number so that the long.TryParse in
                // ReadRecoverySettings reads it back, for example 42 becomes "42".
                key.SetValue("CustomerId", settings.CustomerId.Value.ToString());
            }
            if (settings.FolderId.HasValue)
            {
                key.SetValue("FolderId", settings.FolderId.Value.ToString());
            }

            _logger.LogInformation("Recovery settings stored in registry.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store recovery settings in registry.");
        }
    }
}
