namespace CyvaRio;

/// <summary>
/// A generalization of our agent implementation.
/// </summary>
public interface IAgent
{
    /// <summary>
    /// Start running the agent.
    /// </summary>
    /// <returns>An awaitable task.</returns>
    Task Run();
}
