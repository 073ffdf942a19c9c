/*
 * Agent data as received, with many of the same fields as IAgentSettings plus token, log verbosity
 * and uninstall prevention.
 */
using CyvaRio.Commands.Receivers.PubNub;

namespace CyvaRio.Settings.Models;

public interface IAgentDataDto
{
    AgentStatus Status { get; }

    IEnumerable<Commands.Recurring.RecurringCommandDto> RecurringCommands { get; }

    PubNubSettings PubNubSettings { get; }

    string CommandsSignaturePublicKey { get; }

    string Environment { get; }

    /// <summary>
    /// Token is the only member with a setter.
    /// </summary>
    string Token { get; set; }
    string LogVerbosity { get; }
    long? CustomerId { get; }
    long? FolderId { get; }
    /// <summary>
    /// These two flags are nullable bools, while IAgentSettings exposes IotWatchdogEnabled as a
    /// plain bool.
    /// </summary>
    bool? IotWatchdogEnabled { get; }
    bool? UninstallPreventionEnabled { get; }
}
