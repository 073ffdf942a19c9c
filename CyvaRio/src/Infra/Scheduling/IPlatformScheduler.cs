/*
 * Tries to schedule the uninstall of CyvaRio after a delay, can be cancelled, and returns success
 * as a bool.
 */
namespace CyvaRio.Infra.Scheduling;

public interface IPlatformScheduler
{
    ValueTask<bool> TryScheduleCyvaRioUninstallWithDelay(TimeSpan delay, CancellationToken cancellationToken);
}
