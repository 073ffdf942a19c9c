/*
 * Exposes agent configuration from a settings object that is assigned after construction, and
 * turns stored values into typed results. Account and agent identifiers are decrypted through the
 * injected cryptographer on every read. Text fields such as environment and log level fall back to
 * defaults when they are missing or cannot be parsed. IsValid relies on the decrypting getters,
 * and IotClientId combines them with the machine name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Commands.Recurring;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.Exceptions;
using CyvaRio.Settings.Models;
using CyvaRio.Settings.Repository;
using Serilog.Events;

namespace CyvaRio.Settings
{
    internal class AgentSettings : IAgentSettings
    {
        private readonly ICryptographer _cryptographer;

        /// <summary>
        /// Must be assigned before AccountId, AgentId, CustomerId, FolderId, PubnubSettings,
        /// RecurringCommands, PublicKey or LogVerbosity are read, because those dereference it
        /// directly; Status, AccountAgentInstallationId, Environment and IotWatchdogEnabled
        /// tolerate null.
        /// </summary>
        internal AgentSettingsDto Settings;

        public AgentSettings(ICryptographer cryptographer)
        {
            _cryptographer = cryptographer;
        }

        private static Version GetAssemblyVersion()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();

            // GetEntryAssembly can return null, for example when hosted from unmanaged code, and
            // the version is then 0.0.
            return entryAssembly?.GetName().Version ?? new Version();
        }

        /// <summary>
        /// Evaluated once, when the instance is created.
        /// </summary>
        public Version Version { get; } = GetAssemblyVersion();

        public AgentStatus Status => Settings?.Status ?? default;

        public string AccountId
        {
            get
            {
                // Decrypts again on every read; a failed decrypt throws with the stored encrypted
                // value instead of returning null.
                if (_cryptographer.TryDecrypt(Settings.AccountId, out string accountId))
                {
                    return accountId;
                }

                throw new InvalidAccountIdException(Settings.AccountId);
            }
        }

        public string AccountAgentInstallationId => Settings?.AccountAgentInstallationId;

        public Guid AgentId
        {
            get
            {
                // A failed decrypt and decrypted text that is not a GUID both end in the same
                // exception.
                if (!_cryptographer.TryDecrypt(Settings.AgentId, out string agentIdText))
                    throw new InvalidAgentIdException(Settings.AgentId);

                if (!Guid.TryParse(agentIdText, out Guid agentId))
                    throw new InvalidAgentIdException(Settings.AgentId);

                return agentId;
            }
        }

        public long? CustomerId => Settings.CustomerId;

        public long? FolderId => Settings.FolderId;

        public PubNubSettings PubnubSettings => Settings.PubnubSettings;

        public string Environment
        {
            get
            {
                // Null or empty falls back to "Production".
                if (string.IsNullOrEmpty(Settings?.Environment))
                    return "Production";

                return Settings.Environment;
            }
        }

        public IEnumerable<RecurringCommandDto> RecurringCommands => Settings.RecurringCommands ?? Enumerable.Empty<RecurringCommandDto>();

        public string PublicKey => Settings.PublicKey;

        public LogEventLevel LogVerbosity
        {
            get
            {
                // The name match is case-sensitive: "Debug" gives Debug, while "debug" or null
                // gives Information; numeric text such as "3" also parses.
                if (!Enum.TryParse(Settings.LogVerbosity, out LogEventLevel level))
                {
                    return LogEventLevel.Information;
                }

                return level;
            }
        }

        /// <summary>
        /// Example: account "42", agent GUID g and machine "HOST1" give "agent_42_" followed by g
        /// in hyphenated form, then "_HOST1"; both getters decrypt, so this can throw.
        /// </summary>
        public string IotClientId => $"agent_{AccountId}_{AgentId}_{System.Environment.MachineName}";

        /// <summary>
        /// Defaults to true when no value is present, including when Settings is null.
        /// </summary>
        public bool IotWatchdogEnabled => Settings?.IotWatchdogEnabled ?? true;

        public bool IsValid()
        {
            // AgentId and AccountId throw instead of returning false when decryption fails, so
            // false comes only from an empty GUID or an empty or non-ASCII account id.
            if (AgentId == Guid.Empty)
            {
                return false;
            }

            if (!IsAccountIdValid())
            {
                return false;
            }

            return true;
        }

        private bool IsAccountIdValid()
        {
            if (string.IsNullOrEmpty(AccountId))
            {
                return false;
            }

            // Each use of AccountId decrypts again; a character passes char.IsAscii when its code
            // is at most 127.
            if (AccountId.All(char.IsAscii))
            {
                return true;
            }

            return false;
        }
    }
}
