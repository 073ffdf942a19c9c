/*
 * Holds the process's command-line arguments for the parser to read.
 */
namespace CyvaRio.Cli;

public class AgentCommandLineArgs(string[] args) : IAgentCommandLineArgs
{
    public string[] Args { get; } = args;
}
