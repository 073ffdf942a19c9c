using MQTTnet;

namespace CyvaRio.Commands.Receivers.Iot.Connect;

/// <summary>
/// The result of a connection check.
/// </summary>
public enum ConnectionHealth
{
    /// <summary>
    /// The local client thinks it is connected, but the check carried no server-confirmed signal.
    /// </summary>
    Idle,

    /// <summary>
    /// The local client thinks it is connected, and the server confirmed it is there.
    /// </summary>
    Healthy,

    /// <summary>
    /// The local client knows it is disconnected.
    /// </summary>
    Lost
}
