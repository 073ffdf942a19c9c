namespace CyvaRio.Commands.Receivers.Iot.Connect;

/// <summary>
/// Periodic is 0, so an unset reason reads as Periodic.
/// </summary>
public enum ConnectionCheckReason
{
    /// <summary>
    /// The Watchdog's periodic tick.
    /// </summary>
    Periodic,

    /// <summary>
    /// <see cref="System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged"/>
    /// </summary>
    NetworkChanged,

    /// <summary>
    /// <see cref="Infra.ReturnFromSleep.SystemResumedEvent"/>
    /// </summary>
    SystemResumed
}
