/*
 * Exposes a cancellation token tied to the application stopping, which consumers can check or
 * register on.
 */
namespace CyvaRio.Infra.Hosting;

public interface IApplicationStoppingToken
{
    CancellationToken ApplicationStopping { get; }
}
