/*
 * Holds a settable stopping token. Until it is assigned, the token is default and never signals.
 */
namespace CyvaRio.Infra.Hosting;

public class ApplicationStoppingToken : IApplicationStoppingToken
{
    public CancellationToken ApplicationStopping { get; set; }
}
