/*
 * Lists the ports to try for a configured port, and records or clears a reachable one.
 */
using System.Collections.Generic;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IIotPortSelector
{
    IReadOnlyList<int> GetPortsToTry(int configuredPort);

    void RecordReachablePort(int port);

    void ResetReachablePort();
}
