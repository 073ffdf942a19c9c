/*
 * Indexes the injected command receivers by their Type once, at construction, and returns the
 * receiver registered for a requested type.
 */
namespace CyvaRio.Commands.Receivers
{
    public class CommandsReceiverFactory : ICommandsReceiverFactory
    {
        private readonly Dictionary<ReceiverType, ICommandsReceiver> _receivers;

        public CommandsReceiverFactory(IEnumerable<ICommandsReceiver> receivers)
        {
            // ToDictionary throws if two receivers report the same Type.
            _receivers = receivers.ToDictionary(receiver => receiver.Type);
        }

        public ICommandsReceiver GetReceiver(ReceiverType type)
        {
            // An unregistered type throws KeyNotFoundException rather than returning null.
            return _receivers[type];
        }
    }
}
