/*
 * A commands channel of one ReceiverType that connects, disconnects for a given pause time, and
 * handles settings updates, agent start and elapsed no-commands intervals.
 */
using System;
using System.Threading.Tasks;
using CyvaRio.Commands.Models;
using CyvaRio.Infra.Eventing;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Receivers;

public interface ICommandsReceiver : IHandleNotification<AgentSettingsUpdated>,
                                     IHandleNotification<AgentStartingEvent>,
                                     IHandleNotification<NoCommandsIntervalElapsedEvent>
{
    ReceiverType Type { get; }

    ValueTask ConnectAsync();

    ValueTask DisconnectAsync(TimeSpan pauseTime);
}
