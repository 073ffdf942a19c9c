namespace CyvaRio;

/// <summary>
/// Published once the agent has loaded its settings and reported that it is starting; its type
/// alone tells the receivers and runners to begin their work.
/// </summary>
public class AgentStartingEvent
{
}
