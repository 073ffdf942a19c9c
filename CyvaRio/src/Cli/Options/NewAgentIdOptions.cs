/*
 * Declares the new-agent-id verb, also accepted as --new-agent-id, with no options.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("new-agent-id", aliases: new[] { "--new-agent-id" }, HelpText = "Generate a new agent id")]
public class NewAgentIdOptions : IAgentOptions;
