using System;
using System.Threading.Tasks;
using CyvaRio.Commands.Models;
using CyvaRio.Infra.Eventing;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Receivers;

/// <summary>
/// Every receiver reacts to settings updates, agent start and NoCommandsIntervalElapsedEvent.
/// </summary>
public interface ICommandsReceiver : IHandleNotification<AgentSettingsUpdated>,
                                     IHandleNotification<AgentStartingEvent>,
                                     IHandleNotification<NoCommandsIntervalElapsedEvent>
{
    ReceiverType Type { get; }

    ValueTask ConnectAsync();

    /// <summary>
    /// The TimeSpan carries its own unit; pass a TimeSpan, not a count of minutes.
    /// </summary>
    ValueTask DisconnectAsync(TimeSpan pauseTimeInMinutes);
}
