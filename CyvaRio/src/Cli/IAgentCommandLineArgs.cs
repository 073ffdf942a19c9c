/*
 * Gives access to the raw command-line arguments as a string array.
 */
namespace CyvaRio.Cli;

public interface IAgentCommandLineArgs
{
    string[] Args { get; }
}
