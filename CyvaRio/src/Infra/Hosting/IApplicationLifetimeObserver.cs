/*
 * Receives a cancellation token to observe for the application stopping.
 */
namespace CyvaRio.Infra.Hosting;

public interface IApplicationLifetimeObserver
{
    void ObserveApplicationStopping(CancellationToken cancellationToken);
}
