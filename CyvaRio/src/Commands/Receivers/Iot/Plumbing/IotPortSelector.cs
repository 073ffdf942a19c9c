/*
 * Orders the broker ports to try, moving the last port that worked to the front.
 */
using System.Collections.Generic;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal sealed class IotPortSelector : IIotPortSelector
    {
        private volatile int _lastReachablePort;

        public IReadOnlyList<int> GetPortsToTry(int configuredPort)
        {
            var ports = new List<int>(2) { configuredPort };
            if (configuredPort != Constants.TlsAlpnServerPort)
                ports.Add(Constants.TlsAlpnServerPort);

            var remembered = _lastReachablePort;
            // With configured port P and the fallback port remembered, [P, fallback] becomes
            // [fallback, P]; a remembered port not in the list, or 0 for none, leaves the order
            // unchanged.
            if (remembered != 0 && ports.Remove(remembered))
                ports.Insert(0, remembered);

            return ports;
        }

        public void RecordReachablePort(int port)
        {
            _lastReachablePort = port;
        }

        public void ResetReachablePort()
        {
            _lastReachablePort = 0;
        }
    }
}
