/*
 * Builds the first settings record for this agent from installation arguments and writes it
 * through the settings repository. CreateSettingsFile checks that the account id decrypts, then
 * ResolveUpgradeStrategy picks one of three paths: an existing current settings file, legacy v1
 * settings, or a brand-new agent. The chosen delegate is run to get a result code, the encrypted
 * account id and a plain agent id. The agent id is then encrypted, the customer and folder ids are
 * parsed, and the record is written with the old backup discarded. Only an InvalidAccountId result
 * skips the write, so FileAlreadyExists still rewrites the file with the kept agent id.
 */
using CyvaRio.Infra.Encryption;
using CyvaRio.Settings.Repository;
using CyvaRio.V1Agent;

namespace CyvaRio.Settings
{
    public class InitialSettingsBuilder : IInitialSettingsBuilder
    {
        private readonly IV1AgentSettingsManager _v1AgentSettingsManager;
        private readonly IAgentSettingsRepository _agentSettingsRepository;
        private readonly ICryptographer _cryptographer;
        private readonly ILogger<InitialSettingsBuilder> _logger;

        public InitialSettingsBuilder(IV1AgentSettingsManager v1AgentSettingsManager, IAgentSettingsRepository agentSettingsRepository, ICryptographer cryptographer, ILogger<InitialSettingsBuilder> logger)
        {
            _v1AgentSettingsManager = v1AgentSettingsManager;
            _agentSettingsRepository = agentSettingsRepository;
            _cryptographer = cryptographer;
            _logger = logger;
        }

        public async ValueTask<(CreateSettingsFileResult createSettingsFileResult, AgentSettingsDto agentSettingsDto)> CreateSettingsFile(
            string agentId, string encryptedAccountId, string accountAgentInstallationId, string environment, string customerId, string folderId)
        {
            _logger.LogInformation("Initializing agent settings file.");

            // The decrypted value is only needed to compare against legacy settings; the record
            // stores the encrypted form that was passed in.
            if (!_cryptographer.TryDecrypt(encryptedAccountId, out var decryptedAccountId))
            {
                return (CreateSettingsFileResult.InvalidAccountId, null);
            }

            // The file-existence check and legacy read happen here, before the delegate runs; the
            // delegate does only the agent id resolution.
            var createSettingsFileStrategy = await ResolveUpgradeStrategy(agentId, encryptedAccountId, decryptedAccountId);

            var result = await createSettingsFileStrategy();

            if (result.createSettingsFileResult == CreateSettingsFileResult.InvalidAccountId)
            {
                return (result.createSettingsFileResult, null);
            }

            // The strategies return the agent id in plain text, so it is encrypted only here. A
            // blank installation id becomes null. Customer and folder ids must parse as int: "42"
            // becomes 42, while "", "12a" or "3000000000" (beyond int range) become null.
            var agentSettingsDto = new AgentSettingsDto
            {
                AgentId = _cryptographer.Encrypt(result.agentId),
                AccountId = result.encryptedAccountId,
                AccountAgentInstallationId = string.IsNullOrWhiteSpace(accountAgentInstallationId) ? null : accountAgentInstallationId,
                Environment = environment,
                CustomerId = int.TryParse(customerId, out var parsedCustomerId) ? parsedCustomerId : (int?)null,
                FolderId = int.TryParse(folderId, out var parsedFolderId) ? parsedFolderId : (int?)null,
            };

            // Passing true deletes any earlier backup, so the repository rebuilds the backup from
            // this new file instead of keeping one made from older settings.
            await _agentSettingsRepository.Write(agentSettingsDto, true);

            _logger.LogInformation("Agent settings file initialized.");

            return (result.createSettingsFileResult, agentSettingsDto);
        }

        /// <summary>
        /// Order decides the path: a current settings file wins even when legacy settings also
        /// exist, the legacy read only happens when there is no current file, and a new agent is
        /// created only when neither is found.
        /// </summary>
        public async Task<Func<ValueTask<(CreateSettingsFileResult createSettingsFileResult, string encryptedAccountId, string agentId)>>> ResolveUpgradeStrategy(string agentId, string encryptedAccountId, string decryptedAccountId)
        {
            if (_agentSettingsRepository.IsSettingsExists())
            {
                return () =>
                    (UpgradeExistingAgentSettings(encryptedAccountId, agentId));
            }

            var legacySettings = await _v1AgentSettingsManager.ReadSettings();

            if (legacySettings is not null)
            {
                return () =>
                    (UpgradeExistingLegacyAgentSettings(encryptedAccountId, decryptedAccountId, agentId, legacySettings));
            }

            return () =>
                (CreateSettingsForNewAgent(encryptedAccountId, agentId));
        }

        public async ValueTask<(CreateSettingsFileResult createSettingsFileResult, string encryptedAccountId, string agentId)> UpgradeExistingAgentSettings(
            string encryptedAccountId, string agentId)
        {
            _logger.LogInformation("Starting UpgradeExistingAgentSettings process.");

            var currentSettingsFile = await _agentSettingsRepository.Read();

            // The existing agent id is kept only when the file was read, its stored account id
            // equals the one passed in, and its agent id decrypts to a valid GUID. The decrypted
            // id is returned because CreateSettingsFile encrypts it again.
            if (currentSettingsFile is not null
                && currentSettingsFile.AccountId == encryptedAccountId
                && !string.IsNullOrWhiteSpace(currentSettingsFile.AgentId)
                && _cryptographer.TryDecrypt(currentSettingsFile.AgentId, out var decryptedCurrentAgentId)
                && Guid.TryParse(decryptedCurrentAgentId, out var _))
            {
                _logger.LogInformation("Agent settings file already exists for same account, exiting process.");

                return (CreateSettingsFileResult.FileAlreadyExists, currentSettingsFile.AccountId, decryptedCurrentAgentId);
            }

            // Reached both when the account changed and when the same account has a missing or
            // unreadable agent id; the argument is used if it is a GUID, otherwise a new one is
            // made.
            var resolvedAgentId = Guid.TryParse(agentId, out var parsedAgentId) ? parsedAgentId : Guid.NewGuid();

            // Affects logging only; the null-conditional makes a missing or unreadable file count
            // as a change of account.
            if (currentSettingsFile?.AccountId == encryptedAccountId)
            {
                _logger.LogInformation("Generating new agent id {AgentId} for existing account.", resolvedAgentId);
            }
            else
            {
                _logger.LogInformation("Changing account, using a new agent id {AgentId}.", resolvedAgentId);
            }

            return (CreateSettingsFileResult.Success, encryptedAccountId, resolvedAgentId.ToString());
        }

        public async ValueTask<(CreateSettingsFileResult createSettingsFileResult, string encryptedAccountId, string agentId)> UpgradeExistingLegacyAgentSettings(
            string encryptedAccountId, string decryptedAccountId, string installationAgentId, V1AgentSettings v1AgentSettings)
        {
            _logger.LogInformation("Starting UpgradeExistingLegacyAgentSettings process.");

            // Precedence is legacy agent id, then the installation argument, then a new GUID. A
            // failed TryParse sets parsedAgentId to Guid.Empty, so when both parses fail it stays
            // Empty while the resolved id is new.
            var resolvedAgentId = Guid.TryParse(v1AgentSettings?.AgentId, out var parsedAgentId)
                ? parsedAgentId
                : Guid.TryParse(installationAgentId, out parsedAgentId)
                    ? parsedAgentId
                    : Guid.NewGuid();

            // Tells a parsed id from a generated one: after two failed parses parsedAgentId is
            // Guid.Empty, and a new GUID differs from it.
            if (resolvedAgentId != parsedAgentId)
            {
                _logger.LogInformation("No valid agent id provided, generating a new id {AgentId}.", resolvedAgentId);
            }
            else
            {
                _logger.LogInformation("Using agent id {AgentId}.", resolvedAgentId);
            }

            _logger.LogInformation("Using account id from arguments {AccountId}.", encryptedAccountId);

            // On an account mismatch the legacy agent id is dropped and the earlier choice is
            // overridden with the installation id or a new GUID. A null legacy account id also
            // counts as a mismatch, because Equals with null returns false.
            if (!decryptedAccountId.Equals(v1AgentSettings?.AccountId))
            {
                resolvedAgentId = Guid.TryParse(installationAgentId, out var installationResolvedAgentId) ? installationResolvedAgentId : Guid.NewGuid();
                _logger.LogInformation("Changing account, using a new agent id {AgentId}.", resolvedAgentId);
            }

            return (CreateSettingsFileResult.Success, encryptedAccountId, resolvedAgentId.ToString());
        }

        /// <summary>
        /// Synchronous; the result is wrapped in a completed ValueTask so it fits the same delegate
        /// type as the other two strategies.
        /// </summary>
        public ValueTask<(CreateSettingsFileResult createSettingsFileResult, string encryptedAccountId, string agentId)> CreateSettingsForNewAgent(string encryptedAccountId, string agentId)
        {
            _logger.LogInformation("Starting CreateSettingsForNewAgent process.");

            if (Guid.TryParse(agentId, out var parsedAgentId))
            {
                _logger.LogInformation("Using agent id from arguments {AgentId}.", parsedAgentId);
            }
            else
            {
                parsedAgentId = Guid.NewGuid();

                _logger.LogInformation("No valid agent id provided, generating a new id {AgentId}.", parsedAgentId);
            }

            return ValueTask.FromResult((CreateSettingsFileResult.Success, encryptedAccountId, parsedAgentId.ToString()));
        }

        /// <summary>
        /// Outcome returned with the written record; InvalidAccountId is the only value that makes
        /// CreateSettingsFile return a null record.
        /// </summary>
        public enum CreateSettingsFileResult
        {
            FileAlreadyExists,
            InvalidAccountId,
            Success,
            UnknownError,
        }
    }
}
