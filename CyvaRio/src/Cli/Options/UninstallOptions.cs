/*
 * Declares the uninstall verb with a -d delay in minutes; leaving it out keeps the int at 0.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("uninstall", aliases: new[] { "--uninstall" }, HelpText = "Uninstall CyvaRio with a delay")]
public class UninstallOptions : IAgentOptions
{
    [Option('d', "delay", HelpText = "The delay in minutes.")]
    public int Delay { get; set; }
}
