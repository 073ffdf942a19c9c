/*
 * Holds an account id and an agent id as settable strings.
 */
namespace CyvaRio.OldAgentStuff
{
    public class OldAgentSettings
    {
        public string AccountId { get; set; }

        public string AgentId { get; set; }
    }
}
