/*
 * Declares the version verb, also accepted as --version, with an optional -v flag.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("version", aliases: new[] { "--version" }, HelpText = "Display version information")]
public class VersionOptions : IAgentOptions
{
    [Option('v', "version", HelpText = "Display version information.")]
    public bool Version { get; set; }
}
