/*
 * Validates the legacy settings file and, when its ids look well formed, checks that they match
 * the encrypted ids in the current settings file. Statuses are added step by step, and the method
 * returns early once a step makes the later ones meaningless. A missing legacy file gives one
 * status, and an invalid account or agent id skips the comparison. Exceptions from reading either
 * file are not caught.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRio.Infra.Encryption;
using CyvaRio.Settings.Repository;
using CyvaRio.V1Agent;

namespace CyvaRio.Cli.HealthCheck;

public class LegacySettingsFileHealthCheck : IHealthCheck
{
    private readonly List<HealthStatus> _healthStatuses = [];

    private readonly IV1AgentSettingsManager _v1AgentSettingsManager;
    private readonly IAgentSettingsRepository _agentSettingsRepository;
    private readonly ICryptographer _cryptographer;

    public LegacySettingsFileHealthCheck(IV1AgentSettingsManager v1AgentSettingsManager,
                                         IAgentSettingsRepository agentSettingsRepository,
                                         ICryptographer cryptographer)
    {
        _v1AgentSettingsManager = v1AgentSettingsManager;
        _agentSettingsRepository = agentSettingsRepository;
        _cryptographer = cryptographer;
    }

    public async ValueTask<IEnumerable<HealthStatus>> Execute()
    {
        var legacySettings = await _v1AgentSettingsManager.ReadSettings();
        if (legacySettings is null)
        {
            _healthStatuses.Add(new HealthStatus(false, "Legacy settings file is missing."));
            return _healthStatuses;
        }

        _healthStatuses.Add(new HealthStatus(true, "Legacy settings exist."));

        var isAccountIdValid = IsAccountIdValid(legacySettings.AccountId);
        _healthStatuses.Add(isAccountIdValid
                                ? new HealthStatus(true, $"Account id is valid: {legacySettings.AccountId}.")
                                : new HealthStatus(false, "Account id invalid."));

        // The parsed Guid is used both for display in N format (32 hex digits, no hyphens) and for
        // the later comparison.
        var isAgentIdValid = Guid.TryParse(legacySettings.AgentId, out var agentId);
        _healthStatuses.Add(isAgentIdValid
                                ? new HealthStatus(true, $"Agent id is valid: {agentId:N}.")
                                : new HealthStatus(false, "Agent id invalid."));

        if (!isAccountIdValid || !isAgentIdValid)
        {
            return _healthStatuses;
        }

        var agentSettings = await _agentSettingsRepository.Read();

        // No comparison status is added when the current settings are null, when either id fails
        // to decrypt, or when the decrypted agent id is not a Guid. Agent ids are compared as
        // Guids, so the same id written with and without hyphens matches. Account ids must be
        // equal, case-sensitive strings.
        if (agentSettings is not null &&
            _cryptographer.TryDecrypt(agentSettings.AccountId, out var decryptedAccountId) &&
            _cryptographer.TryDecrypt(agentSettings.AgentId, out var decryptedAgentId) &&
            Guid.TryParse(decryptedAgentId, out var decryptedAgentIdGuid))
        {
            _healthStatuses.Add(decryptedAccountId.Equals(legacySettings.AccountId) && decryptedAgentIdGuid == agentId
                                    ? new HealthStatus(true, "Legacy settings match agent settings.")
                                    : new HealthStatus(false, "Legacy settings do not match agent settings."));
        }

        return _healthStatuses;
    }

    /// <summary>
    /// An account id is valid only when it is not blank, is exactly 18 characters long and starts
    /// with "00". A 17- or 19-character value fails, as does an 18-character one starting with
    /// "01".
    /// </summary>
    private static bool IsAccountIdValid(string accountId) =>
        !string.IsNullOrWhiteSpace(accountId)
        && accountId.Length == 18
        && accountId.StartsWith("00");

    public int Order => 2;
    public string Name => "Legacy settings";
    public string Description => "Checks if the legacy settings are valid.";
}
