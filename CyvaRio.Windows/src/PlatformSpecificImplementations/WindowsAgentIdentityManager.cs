/*
 * Replaces the agent's identity on Windows with a freshly generated GUID. GenerateNewAgentIdAsync
 * first checks the stored settings and fetches the customer and folder relations. It then stops
 * the "CyvaRio" Windows service, cleans up the previous installation, blanks the agent id in the
 * settings file, and has the initial settings builder write a new settings file. Legacy settings
 * are updated and the service restarted only when that write reports Success. Otherwise the error
 * is logged, InvalidOperationException is thrown, and the service stays stopped.
 */
using CyvaRio.Apis;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.UniqueIdentifier;
using CyvaRio.OldAgentStuff;
using CyvaRio.Settings;
using CyvaRio.Settings.Repository;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;

namespace CyvaRio.Windows.PlatformSpecificImplementations;

/// <summary>
/// Most dependencies go to the base class; this class keeps its own references to the settings
/// repository, builder and logger.
/// </summary>
public class WindowsAgentIdentityManager : AgentIdentityManager
{
    /// <summary>
    /// Reads and writes the settings file directly; it is not passed to the base constructor.
    /// </summary>
    private readonly IAgentSettingsRepository _agentSettingsRepository;
    private readonly IInitialSettingsBuilder _initialSettingsBuilder;
    private readonly ILogger<WindowsAgentIdentityManager> _logger;


    public WindowsAgentIdentityManager(
        IInitialSettingsBuilder initialSettingsBuilder,
        IAgentCleanupManager agentCleanupManager,
        IOldAgentSettingsManager oldAgentSettingsManager,
        IAgentSettingsRepository agentSettingsRepository,
        ICryptographer cryptographer,
        IAgentSettingsManager agentSettingsManager,
        IAgentApi agentApi,
        ILogger<WindowsAgentIdentityManager> logger) :
        base(initialSettingsBuilder,
            agentCleanupManager,
            oldAgentSettingsManager,
            cryptographer,
            agentSettingsManager,
            agentApi,
            logger)
    {
        _agentSettingsRepository = agentSettingsRepository;
        _initialSettingsBuilder = initialSettingsBuilder;
        _logger = logger;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public override async Task<Guid> GenerateNewAgentIdAsync()
    {
        // Created before anything is torn down, but logged and returned only when the settings
        // file is written successfully.
        var newAgentId = Guid.NewGuid();

        // Throws if the stored settings lack an account or environment, or the relations cannot
        // be fetched, before the service is stopped or anything is cleaned up.
        var currentSettings = await ValidateAgentSettingsAsync();

        (var customerId, var folderId) = await GetAgentRelationsAsync();

        // If stopping still fails after all retries, the exception propagates and no cleanup or
        // settings rewrite happens.
        await ChangeAgentServiceStatus(ServiceControllerStatus.Stopped);

        CleanupPreviousInstallation(true);

        // Returns the same instance with AgentId now empty; only AccountId and Environment are
        // read from it afterwards.
        currentSettings = await ResetAgentIdInAgentSettingsFile(currentSettings);

        var (settingsFileResult, settings) =
            await _initialSettingsBuilder.CreateSettingsFile(
                newAgentId.ToString(),
                currentSettings.AccountId,
                currentSettings.Environment,
                customerId,
                folderId);

        // Any other result falls through to the error path, so legacy settings are not updated and
        // the service is not restarted.
        if (settingsFileResult == InitialSettingsBuilder.CreateSettingsFileResult.Success)
        {
            await UpdateLegacySettings(settings);
            await ChangeAgentServiceStatus(ServiceControllerStatus.Running);
            _logger.LogInformation("Generated new agent id: {AgentId}", newAgentId);
            return newAgentId;
        }
        
        _logger.LogError("Failed to generate new agent id. Result: {Result}", settingsFileResult);
        throw new InvalidOperationException();
    }

    private async Task<AgentSettingsDto> ValidateAgentSettingsAsync()
    {
        var currentSettings = await _agentSettingsRepository.Read();
        // A null settings object fails this check too, because ?. yields null and
        // IsNullOrWhiteSpace treats null as invalid, so the return below is never null.
        if (string.IsNullOrWhiteSpace(currentSettings?.AccountId) ||
            string.IsNullOrWhiteSpace(currentSettings?.Environment))
        {
            const string warningMessage = "Cannot reset agent id in settings file. Current settings are invalid.";
            _logger.LogWarning(warningMessage);
            throw new InvalidOperationException(warningMessage);
        }

        return currentSettings;
    }

    private async Task<AgentSettingsDto> ResetAgentIdInAgentSettingsFile(AgentSettingsDto settings)
    {
        // Changes the caller's object as well, and the DTO written below sets only these three
        // properties.
        settings.AgentId = string.Empty;

        await _agentSettingsRepository.Write(new AgentSettingsDto
        {
            AgentId = settings.AgentId,
            AccountId = settings.AccountId,
            Environment = settings.Environment
        });

        return settings;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task ChangeAgentServiceStatus(ServiceControllerStatus targetStatus)
    {
        const int maxRetries = 3;

        async Task OnExceptionAsync(int retryAttempt, Exception ex)
        {
            // Reached only on the final attempt; the failure reaches the caller.
            if (retryAttempt == maxRetries)
            {
                _logger.LogError(ex, "Failed to change CyvaRio service status to {TargetStatus} after maximum retries", targetStatus);
                // Rethrows the original exception with its stack trace preserved, out of the
                // loop's catch block.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex);
            }

            // The delay doubles per failed attempt: attempt 0 waits 1000 ms, 1 waits 2000 ms, 2
            // waits 4000 ms. Attempt 3 throws above, so at most 7 seconds of backoff are added.
            var delayMs = (int)Math.Pow(2, retryAttempt) * 1000;
            _logger.LogWarning(ex, "Failed to change CyvaRio service status to {TargetStatus}, retry {RetryCount}/{MaxRetries} after {DelayMs}ms",
                targetStatus, retryAttempt + 1, maxRetries, delayMs);
            await Task.Delay(delayMs);
        }

        // Runs maxRetries + 1 attempts (0..3). When the last one fails its error is logged and
        // thrown, so callers do not carry on with the service in the wrong state.
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                // A new controller per attempt reads the status fresh, and using disposes it
                // before the catch handler's delay.
                using var agentService = new ServiceController("CyvaRio");
                // When the service is already in the target state, no command is sent and the call
                // counts as a success.
                if (agentService.Status != targetStatus)
                {
                    // For any target other than Stopped or Running, no command is sent and the
                    // call below only waits.
                    switch (targetStatus)
                    {
                        case ServiceControllerStatus.Stopped:
                            agentService.Stop();
                            break;
                        case ServiceControllerStatus.Running:
                            agentService.Start();
                            break;
                    }

                    // If the status is not reached within 30 seconds this throws, and the timeout
                    // counts as a failed attempt.
                    agentService.WaitForStatus(targetStatus, TimeSpan.FromSeconds(30));
                }

                // attempt equals the number of earlier failures, so 0 means the first try
                // succeeded.
                _logger.LogDebug("Successfully changed CyvaRio service status to {TargetStatus} after {RetryCount} retries",
                    targetStatus, attempt);
                return;
            }
            catch (Exception ex)
            {
                await OnExceptionAsync(attempt, ex);
            }
        }
    }
}
