namespace CyvaRio.Commands.Receivers.Iot.Connect;

/// <summary>
/// Handles a broker certificate rejection by restarting the agent.
/// </summary>
public interface ICertificateRejectionRestartHandler
{
    /// <summary>
    /// Takes no parameters; the rejection details are not passed in.
    /// </summary>
    ValueTask HandleCertificateRejectionAsync();
}
