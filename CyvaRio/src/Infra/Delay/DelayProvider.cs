/*
 * Waits for a time span. A wait that is cancelled returns normally instead of throwing
 * TaskCanceledException.
 */
using CyvaRio.Infra.Hosting;

namespace CyvaRio.Infra.Delay;

public class DelayProvider : IDelayProvider
{
    private readonly IApplicationStoppingToken _applicationStoppingToken;

    public DelayProvider(IApplicationStoppingToken applicationStoppingToken)
    {
        _applicationStoppingToken = applicationStoppingToken;
    }

    public async ValueTask Delay(TimeSpan time, CancellationToken cancellationToken = default)
    {
        try
        {
            // default(CancellationToken) equals CancellationToken.None, so callers that pass no
            // token, or pass None, are still cut short when the application stops.
            await Task.Delay(time, cancellationToken == default(CancellationToken) ? _applicationStoppingToken.ApplicationStopping : cancellationToken);
        }
        catch (TaskCanceledException)
        {
        }
    }
}
