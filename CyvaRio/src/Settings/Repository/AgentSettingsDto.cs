/*
 * Shape of the agent settings that AgentSettingsRepository serializes to JSON and reads back from
 * disk. InitialSettingsBuilder fills only the identity fields, storing AgentId encrypted and
 * AccountId in the encrypted form it received. It leaves status, messaging settings, public key,
 * log verbosity, recurring commands and the feature flags null.
 */
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Commands.Recurring;
using CyvaRio.Settings.Models;

namespace CyvaRio.Settings.Repository
{
    public class AgentSettingsDto
    {
        public AgentStatus? Status { get; set; } = null;

        public string AccountId { get; set; }

        public string AccountAgentInstallationId { get; set; }

        public string AgentId { get; set; }

        public long? CustomerId { get; set; }

        public long? FolderId { get; set; }

        public PubNubSettings PubnubSettings { get; set; }

        public string Environment { get; set; }

        public string PublicKey { get; set; }

        public string LogVerbosity { get; set; }

        public IEnumerable<RecurringCommandDto> RecurringCommands { get; set; }

        public bool? IotWatchdogEnabled { get; set; }

        public bool? UninstallPreventionEnabled { get; set; }
    }
}
