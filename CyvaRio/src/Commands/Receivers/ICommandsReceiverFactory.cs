/*
 * Returns the commands receiver for a given receiver type.
 */
namespace CyvaRio.Commands.Receivers;

public interface ICommandsReceiverFactory
{
    ICommandsReceiver GetReceiver(ReceiverType type);
}
