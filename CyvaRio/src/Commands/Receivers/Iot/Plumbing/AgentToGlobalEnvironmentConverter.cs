/*
 * Maps agent environment names, ignoring case: dev and qa become stage, and every other value
 * becomes production.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class AgentToGlobalEnvironmentConverter : IAgentToGlobalEnvironmentConverter
    {
        public string Convert(string agentEnvironment)
        {
            return agentEnvironment.ToLower() switch
            {
                "dev" or "qa" => "stage",
                _ => "production"
            };
        }
    }
}
