/*
 * Read-only view of current agent settings: status, account and installation ids, agent id,
 * customer and folder, PubNub settings, environment, recurring commands, public key, IoT options
 * and version, with IsValid to check them.
 */
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Settings.Models;

namespace CyvaRio.Settings;

public interface IAgentSettings
{
    AgentStatus Status { get; }

    string AccountId { get; }

    string AccountAgentInstallationId { get; }

    Guid AgentId { get; }

    /// <summary>
    /// CustomerId and FolderId may be null.
    /// </summary>
    long? CustomerId { get; }

    long? FolderId { get; }

    PubNubSettings PubnubSettings { get; }

    string Environment { get; }

    IEnumerable<Commands.Recurring.RecurringCommandDto> RecurringCommands { get; }

    string PublicKey { get; }

    string? IotClientId { get; }

    bool IotWatchdogEnabled { get; }

    Version Version { get; }

    bool IsValid();
}
