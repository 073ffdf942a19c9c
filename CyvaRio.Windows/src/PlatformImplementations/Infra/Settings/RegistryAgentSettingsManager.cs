/*
 * Stores the legacy agent settings, the account id and an encrypted agent id, in a registry key
 * under HKEY_LOCAL_MACHINE. Initialize validates and writes the values, creating the key and an
 * empty Packages subkey. ReadSettings reads them back and decrypts the agent id, and
 * DeleteSettings removes the whole key tree. All registry access is synchronous, so the ValueTask
 * results are already complete when returned.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CyvaRio.V1Agent;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Settings;

[System.Runtime.Versioning.SupportedOSPlatform("Windows")]
public class RegistryAgentSettingsManager : IV1AgentSettingsManager
{
    private readonly ILogger<RegistryAgentSettingsManager> _logger;
    private readonly IV1AgentEncryption _v1AgentEncryption;

    public RegistryAgentSettingsManager(ILogger<RegistryAgentSettingsManager> logger, IV1AgentEncryption v1AgentEncryption)
    {
        _logger = logger;
        _v1AgentEncryption = v1AgentEncryption;
    }

    public ValueTask Initialize(V1AgentSettings v1AgentSettings)
    {
        // The ?. turns a null argument into the same ArgumentException as blank ids, so past this
        // check both ids are non-blank.
        if (string.IsNullOrWhiteSpace(v1AgentSettings?.AccountId) ||
            string.IsNullOrWhiteSpace(v1AgentSettings.AgentId))
        {
            throw new ArgumentException("AccountId and AgentId must be provided.");
        }

        // Opened writable; CreateSubKey also opens an existing key, so calling Initialize again
        // overwrites the values instead of failing.
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GALROMEX Networks\AlphaAgent", true);
        if (key is null)
        {
            throw new InvalidOperationException("Failed to create legacy 'AlphaAgent' registry key.");
        }

        key.SetValue("AccountId", v1AgentSettings.AccountId);
        key.SetValue("AgentId", _v1AgentEncryption.Encrypt(v1AgentSettings.AgentId));
        // Ensures the Packages subkey exists; the handle is disposed right away because nothing is
        // written to it here.
        using var packagesKey = key.CreateSubKey("Packages");
        _logger.LogInformation("AlphaAgent registry key initialized.");

        return ValueTask.CompletedTask;
    }

    public ValueTask<V1AgentSettings?> ReadSettings()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GALROMEX Networks\AlphaAgent");
        if (key is null)
        {
            return ValueTask.FromResult<V1AgentSettings?>(null);
        }

        // A missing value, or one that isn't a string, becomes null here.
        var encryptedId = key.GetValue("AgentId") as string;
        // A missing key yields null settings, while a value that fails to decrypt yields a
        // settings object with a null AgentId rather than an exception.
        return ValueTask.FromResult<V1AgentSettings?>(new V1AgentSettings
        {
            AccountId = key.GetValue("AccountId") as string,
            AgentId = _v1AgentEncryption.TryDecrypt(encryptedId, out var decryptedId) ? decryptedId : null
        });
    }

    public void DeleteSettings()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GALROMEX Networks\AlphaAgent");

        if (key is null)
        {
            return;
        }

        // With throwOnMissingSubKey false, this does not throw if the key disappears between the
        // open check above and the delete.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GALROMEX Networks\AlphaAgent", throwOnMissingSubKey: false);
        _logger.LogInformation("AlphaAgent registry key deleted.");
    }
}
