/*
 * Validates the current settings file in stages and adds a status for each one: existence,
 * readable format, account id, agent id and agent status. A missing or unreadable file stops at
 * that stage. Once the file parses, the id and status checks all run, each adding its own status
 * without stopping the others.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRio.Infra.Encryption;
using CyvaRio.Settings.Repository;

namespace CyvaRio.Cli.HealthCheck;

public class SettingsFileHealthCheck : IHealthCheck
{
    private readonly List<HealthStatus> _healthStatuses = new();

    private readonly IAgentSettingsRepository _agentSettingsRepository;
    private readonly ICryptographer _cryptographer;

    public SettingsFileHealthCheck(IAgentSettingsRepository agentSettingsRepository,
                                   ICryptographer cryptographer)
    {
        _agentSettingsRepository = agentSettingsRepository;
        _cryptographer = cryptographer;
    }

    public async ValueTask<IEnumerable<HealthStatus>> Execute()
    {
        if (!_agentSettingsRepository.IsSettingsExists())
        {
            _healthStatuses.Add(new HealthStatus(false, "Settings file is missing."));
            return _healthStatuses;
        }

        _healthStatuses.Add(new HealthStatus(true, "Settings file found"));

        AgentSettingsDto? settings;

        // A read that throws is treated like one that returns null, and both are reported as an
        // invalid format.
        try
        {
            settings = await _agentSettingsRepository.Read();
        }
        catch
        {
            settings = null;
        }

        if (settings is null)
        {
            _healthStatuses.Add(new HealthStatus(false, "Settings file is in an invalid format."));
            return _healthStatuses;
        }

        _healthStatuses.Add(new HealthStatus(true, "Settings file is in a valid format."));

        // The account id counts as valid whenever it decrypts; the shape of the decrypted value is
        // not checked.
        var isAccountIdValid = _cryptographer.TryDecrypt(settings.AccountId, out var decryptedAccountId);
        _healthStatuses.Add(isAccountIdValid
                                ? new HealthStatus(true, $"Account id is valid: {decryptedAccountId}.")
                                : new HealthStatus(false, "Account id invalid."));

        // The default is needed because short-circuiting skips Guid.TryParse when decryption
        // fails, which would leave agentId unassigned.
        Guid agentId = default;
        var isAgentIdValid = _cryptographer.TryDecrypt(settings.AgentId, out var decryptedAgentId)
                             && Guid.TryParse(decryptedAgentId, out agentId);
        _healthStatuses.Add(isAgentIdValid
                                ? new HealthStatus(true, $"Agent id is valid: {agentId:N}.")
                                : new HealthStatus(false, "Agent id invalid."));

        // A null status is reported as unhealthy but does not end the check.
        _healthStatuses.Add(settings.Status is null
                                ? new HealthStatus(false, "Agent status is null.")
                                : new HealthStatus(true, $"Agent status is: {settings.Status}."));

        return _healthStatuses;
    }

    public int Order => 1;
    public string Name => "Agent settings";
    public string Description => "Checks if the agent settings are valid.";
}
