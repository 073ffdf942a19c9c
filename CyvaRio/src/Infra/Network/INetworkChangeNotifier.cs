/*
 * Raises a NetworkChanged event; Start and Stop control the watching, and Dispose releases it.
 */
using System.Net.NetworkInformation;

namespace CyvaRio.Infra.Network;

public interface INetworkChangeNotifier : IDisposable
{
    event Action NetworkChanged;

    void Start();

    void Stop();
}
