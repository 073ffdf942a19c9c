/*
 * Data holder for an agent's recovered settings: identifiers, environment, and optional numeric
 * customer and folder ids.
 */
namespace CyvaRio.Settings.Recovery
{
    public class AgentRecoveredSettingsDto
    {
        public string AccountId { get; set; }

        public string AccountAgentInstallationId { get; set; }

        public string AgentId { get; set; }

        public string Environment { get; set; }

        public long? CustomerId { get; set; }

        public long? FolderId { get; set; }
    }
}
