/*
 * Answers asynchronously whether an IoT connect is allowed now.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IIotPauseGate
{
    ValueTask<bool> ConnectAllowedAsync();
}
