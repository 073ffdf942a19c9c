/*
 * Declares the restart-service verb, also accepted as --restart-service, with no options.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("restart-service", aliases: new[] { "--restart-service" }, HelpText = "Restart the CyvaRio service")]
public class RestartServiceOptions : IAgentOptions;
