/*
 * Gives UTC time for interval arithmetic and local time with its offset.
 */
namespace CyvaRio.Infra.Time;

public class SystemTimeProvider : ITimeProvider
{
    public DateTime GetTime() => DateTime.UtcNow;

    public DateTimeOffset GetLocalTime() => DateTimeOffset.Now;
}
