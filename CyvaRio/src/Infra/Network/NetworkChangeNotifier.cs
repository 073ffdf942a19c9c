/*
 * Relays the operating system's network address changes to subscribers of NetworkChanged. Start
 * attaches a handler to the static NetworkChange event and Stop detaches it, and Dispose calls
 * Stop. A subscriber that throws is logged, and the other subscribers are still called.
 */
using System.Net.NetworkInformation;

namespace CyvaRio.Infra.Network;

public sealed class NetworkChangeNotifier : INetworkChangeNotifier
{
    private readonly ILogger<NetworkChangeNotifier> _logger;

    /// <summary>
    /// Holds 1 while attached to NetworkChange and 0 otherwise. It is changed only through
    /// Interlocked.Exchange.
    /// </summary>
    private int _started;
    public event Action? NetworkChanged;

    public NetworkChangeNotifier(ILogger<NetworkChangeNotifier> logger)
    {
        _logger = logger;
    }

    public void Start()
    {
        // Exchange returns the previous value, so only the call that turns 0 into 1 subscribes. A
        // repeated Start would otherwise attach the handler twice and notify subscribers twice for
        // each change.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    public void Stop()
    {
        // Same guard in reverse: only the call that turns 1 into 0 detaches, so Stop after Stop,
        // or Dispose after Stop, does nothing.
        if (Interlocked.Exchange(ref _started, 0) == 0)
            return;

        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        try
        {
            // Snapshot the invocation list so one subscriber throwing doesn't skip the rest, and so
            // unsubscribing from inside the handler does not invalidate this iteration.
            foreach (Delegate handler in NetworkChanged?.GetInvocationList() ?? [])
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Network-change subscriber threw; continuing to notify the rest");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed relaying a network-change notification");
        }
    }

    public void Dispose() => Stop();
}
