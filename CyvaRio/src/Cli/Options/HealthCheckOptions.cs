/*
 * Declares the healthcheck verb, also accepted as --healthcheck, with no options.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("healthcheck", aliases: new[] { "--healthcheck" }, HelpText = "Runs a health check for the CyvaRio service")]
public class HealthCheckOptions : IAgentOptions;
