namespace CyvaRio.Infra.Exceptions;

public class InvalidAgentIdException : Exception
{
    public string AgentId { get; }
}
