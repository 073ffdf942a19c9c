/*
 * Supplies the current time, both as a DateTime and as a local DateTimeOffset.
 */
namespace CyvaRio.Infra.Time;

public interface ITimeProvider
{
    DateTime GetTime();

    DateTimeOffset GetLocalTime();
}
