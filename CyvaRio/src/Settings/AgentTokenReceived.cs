/*
 * Extends the received agent settings with a token and optional, nullable customer and folder ids.
 */
namespace CyvaRio.Settings
{
    public class AgentTokenReceived : CyvaRio.Settings.Models.AgentSettingsReceived
    {
        public string Token { get; set; }
        public int? CustomerId { get; set; }
        public int? FolderId { get; set; }
    }
}
