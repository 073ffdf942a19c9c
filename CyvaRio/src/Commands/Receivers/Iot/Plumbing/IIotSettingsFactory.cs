/*
 * Returns IoT settings for a named environment.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IIotSettingsFactory
{
    IIotSettings GetSettings(string environment);
}
