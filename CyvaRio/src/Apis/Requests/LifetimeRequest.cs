namespace CyvaRio.Apis.Requests;

/// <summary>
/// What the agent reports of itself when it starts and when it stops.
/// </summary>
public record LifetimeRequest
{
    public Guid AgentId { get; init; }

    public string AccountId { get; init; }

    public string AccountAgentInstallationId { get; init; }

    public string Version { get; init; }

    public string MachineName { get; init; }

    public string OsType { get; init; }
}
