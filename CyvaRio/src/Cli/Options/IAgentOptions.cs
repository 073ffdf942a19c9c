namespace CyvaRio.Cli.Options;

/// <summary>
/// Marks the option classes of the command-line verbs.
/// </summary>
public interface IAgentOptions;
