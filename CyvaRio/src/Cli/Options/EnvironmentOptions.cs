/*
 * Declares the environment verb, also reachable as --environment, with an optional -e flag.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("environment", aliases: new[] { "--environment" }, HelpText = "Display environment information")]
public class EnvironmentOptions : IAgentOptions
{
    [Option('e', "environment", HelpText = "Display environment information.")]
    public bool Environment { get; set; }
}
