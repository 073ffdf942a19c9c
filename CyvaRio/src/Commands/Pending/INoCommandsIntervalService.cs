/*
 * Starts, stops or restarts a no-commands interval for each receiver type.
 */
using CyvaRio.Commands.Receivers;

namespace CyvaRio.Commands.Pending;

public interface INoCommandsIntervalService
{
    void StartInterval(ReceiverType receiver);

    void StopInterval(ReceiverType receiver);

    void RestartInterval(ReceiverType receiver);
}
