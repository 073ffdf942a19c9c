/*
 * Event naming the ReceiverType whose no-command interval elapsed; the receiver can be set only in
 * the constructor.
 */
using CyvaRio.Commands.Receivers;

namespace CyvaRio.Commands.Models;

public class NoCommandsIntervalElapsedEvent
{
	public NoCommandsIntervalElapsedEvent(ReceiverType receiver)
	{
		Receiver = receiver;
	}

	public ReceiverType Receiver { get; }
}
