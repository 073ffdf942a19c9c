namespace CyvaRio.Cli.Options;

/// <summary>
/// The mode the agent runs in.
/// </summary>
public enum AgentRunMode
{
    /// <summary>
    /// Cli is 0, so it is the default value of this enum.
    /// </summary>
    Cli,
    Service
}
