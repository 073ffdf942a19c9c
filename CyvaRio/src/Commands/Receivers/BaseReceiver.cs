/*
 * Abstract base for command receivers: it stores the receiver's ReceiverType and registers that
 * type with the pending-commands tracker while it is being constructed. Derived classes supply
 * connecting, disconnecting with a pause time, and handlers for settings updates, agent start and
 * elapsed no-command intervals.
 */
using CyvaRio.Commands.Models;
using CyvaRio.Infra.Eventing;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Receivers
{
    public abstract class BaseReceiver : ICommandsReceiver
    {
        /// <summary>
        /// Each construction registers its type with the pending-commands tracker.
        /// </summary>
        protected BaseReceiver(IReceiversPendingCommands receiversPendingCommands, ReceiverType type)
        {
            Type = type;
            // Registration sits in the base constructor, so every derived receiver registers
            // without its own code, before any derived constructor body runs.
            receiversPendingCommands.RegisterReceiver(type);
        }

        public abstract ValueTask ConnectAsync();
        public abstract ValueTask DisconnectAsync(TimeSpan pauseTime);
        public abstract ValueTask Handle(AgentSettingsUpdated notification);
        public abstract ValueTask Handle(AgentStartingEvent notification);
        public abstract ValueTask Handle(NoCommandsIntervalElapsedEvent notification);

        public ReceiverType Type { get; }
    }
}
