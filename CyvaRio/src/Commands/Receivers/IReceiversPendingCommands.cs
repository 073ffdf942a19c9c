/*
 * Registers receivers and starts or stops pending-command polling per receiver type, with one
 * variant that also executes on stop.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers;

public interface IReceiversPendingCommands
{
    void RegisterReceiver(ReceiverType receiverType);

    void StopPolling();

    Task StopPollingAndExecute(ReceiverType type);

    void StartPollingIfNeeded(ReceiverType type);
}
