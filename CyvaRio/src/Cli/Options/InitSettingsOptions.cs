/*
 * Declares the init-settings verb, which has no alias, and its options. Each option is an optional
 * string that stays null when omitted, and nothing here checks its format.
 */
using CommandLine;

namespace CyvaRio.Cli.Options;

[Verb("init-settings", HelpText = "Initialize the CyvaRio settings file")]
public class InitSettingsOptions : IAgentOptions
{
    [Option('a', "agent-id", HelpText = "The agent id to use.")]
    public string? AgentId { get; set; }

    [Option('c', "account-id", HelpText = "The account id to use.")]
    public string? AccountId { get; set; }

    [Option('i', "account-agent-installation-id", HelpText = "The resettable account agent installation id to use.")]
    public string? AccountAgentInstallationId { get; set; }

    [Option('e', "environment", HelpText = "The environment to use.")]
    public string? Environment { get; set; }

    [Option('u', "customer-id", HelpText = "The customer id to use.")]
    public string? CustomerId { get; set; }

    [Option('f', "folder-id", HelpText = "The folder id to use.")]
    public string? FolderId { get; set; }
}
