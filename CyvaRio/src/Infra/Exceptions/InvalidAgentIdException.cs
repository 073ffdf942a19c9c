/*
 * Exception for an agent id that is not valid, with the id kept on the exception.
 */
namespace CyvaRio.Infra.Exceptions;

public class InvalidAgentIdException(string agentId) : Exception($"Invalid agent id: {agentId}")
{
    public string AgentId { get; } = agentId;
}
