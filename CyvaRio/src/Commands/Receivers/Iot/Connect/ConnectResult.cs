/*
 * Outcome values a connect attempt returns: Connected, Exist or Failure.
 */
namespace CyvaRio.Commands.Receivers.Iot.Connect;

public enum ConnectResult
{
    Connected,
    Exist,
    Failure
}
