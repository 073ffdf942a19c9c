/*
 * Replaces the agent's id on Windows. It reads and checks the stored settings, then, when called
 * from the CLI, stops the agent service and blanks the stored id. It cleans up the previous
 * installation and builds a fresh settings file that keeps the account, installation, environment,
 * customer and folder values. On success it updates the legacy settings and the recovery copy,
 * then restarts the service if it was stopped; on failure it throws InvalidOperationException. The
 * extra dependencies are kept here alongside the ones passed to the base class.
 */
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.Service;
using CyvaRio.Infra.UniqueIdentifier;
using CyvaRio.Settings;
using CyvaRio.Settings.Recovery;
using CyvaRio.Settings.Repository;
using CyvaRio.V1Agent;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Identity
{

    public class WindowsAgentIdentityManager : AgentIdentityManager
    {
        private readonly IAgentSettingsRepository _agentSettingsRepository;
        private readonly IInitialSettingsBuilder _initialSettingsBuilder;
        private readonly IAgentSettingsRecovery _settingsRecovery;
        private readonly IAgentServiceController _agentServiceController;
        private readonly ILogger<WindowsAgentIdentityManager> _logger;

        public WindowsAgentIdentityManager(
            IInitialSettingsBuilder initialSettingsBuilder,
            IAgentCleanupManager agentCleanupManager,
            IV1AgentSettingsManager v1AgentSettingsManager,
            IAgentSettingsRepository agentSettingsRepository,
            ICryptographer cryptographer,
            IAgentSettingsRecovery settingsRecovery,
            IAgentServiceController agentServiceController,
            ILogger<WindowsAgentIdentityManager> logger) : base(
                initialSettingsBuilder,
                agentCleanupManager,
                v1AgentSettingsManager,
                cryptographer,
                settingsRecovery,
                logger)
        {
            _agentSettingsRepository = agentSettingsRepository;
            _initialSettingsBuilder = initialSettingsBuilder;
            _settingsRecovery = settingsRecovery;
            _agentServiceController = agentServiceController;
            _logger = logger;
        }

        /// <summary>
        /// With fromCli the work is bracketed by a service stop and start, but the start happens
        /// only on the success path. A failed CreateSettingsFile, or any exception after the stop,
        /// leaves the service stopped.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override async Task<AgentSettingsDto> GenerateNewAgentIdAsync(bool fromCli = false)
        {
            // Validation runs before anything is stopped or written, so invalid settings throw
            // with no side effects.
            var currentSettings = await ReadAndValidateSettingsAsync();

            if (fromCli)
            {
                await _agentServiceController.StopAsync();
                currentSettings = await ResetAgentIdInAgentSettingsFile(currentSettings);
            }

            CleanupPreviousInstallation(shouldCleanupMachineIdFile: false);

            // Customer and folder ids are turned into strings and stay null when absent.
            var (result, agentSettings) = await _initialSettingsBuilder.CreateSettingsFile(
                null,
                currentSettings.AccountId!,
                currentSettings.AccountAgentInstallationId!,
                currentSettings.Environment!,
                currentSettings.CustomerId?.ToString(),
                currentSettings.FolderId?.ToString());

            if (result == InitialSettingsBuilder.CreateSettingsFileResult.Success)
            {
                await UpdateLegacySettings(agentSettings);

                _settingsRecovery.WriteRecoverySettings(agentSettings, deleteExisting: true);

                if (fromCli)
                {
                    await _agentServiceController.StartAsync();
                }

                return agentSettings;
            }

            _logger.LogError("Failed to generate new agent id. Result: {Result}", result);
            throw new InvalidOperationException();
        }

        /// <summary>
        /// A null settings object makes both ?. checks yield null, which IsNullOrWhiteSpace treats
        /// as blank. So a null, empty or whitespace AccountId or Environment always throws, and the
        /// returned value is never null.
        /// </summary>
        private async Task<AgentSettingsDto> ReadAndValidateSettingsAsync()
        {
            var currentSettings = await _agentSettingsRepository.Read();
            if (string.IsNullOrWhiteSpace(currentSettings?.AccountId) || string.IsNullOrWhiteSpace(currentSettings?.Environment))
            {
                const string message = "Cannot reset agent id in settings file. Current settings are invalid.";
                _logger.LogWarning(message);
                throw new InvalidOperationException(message);
            }

            return currentSettings;
        }

        /// <summary>
        /// Clears AgentId on the passed object itself, which is then returned. It writes a new dto
        /// holding only the id and five account fields, so every other property of that dto keeps
        /// its default, and the existing backup is kept.
        /// </summary>
        private async Task<AgentSettingsDto> ResetAgentIdInAgentSettingsFile(AgentSettingsDto settings)
        {
            settings.AgentId = string.Empty;

            await _agentSettingsRepository.Write(
                new AgentSettingsDto
                {
                    AgentId = settings.AgentId,
                    AccountId = settings.AccountId,
                    AccountAgentInstallationId = settings.AccountAgentInstallationId,
                    Environment = settings.Environment,
                    CustomerId = settings.CustomerId,
                    FolderId = settings.FolderId
                },
                deleteExistingBackup: false);

            return settings;
        }
    }
}
