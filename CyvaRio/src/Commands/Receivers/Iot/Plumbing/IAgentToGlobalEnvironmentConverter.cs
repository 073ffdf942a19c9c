/*
 * Maps an agent environment name to a global environment name.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IAgentToGlobalEnvironmentConverter
{
    string Convert(string agentEnvironment);
}
