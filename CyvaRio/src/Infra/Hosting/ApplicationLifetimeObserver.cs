/*
 * Connects the host's stopping token to the rest of the app. ObserveApplicationStopping copies the
 * token into the shared stopping-token object and registers the stopping handler to run when that
 * token is cancelled. Dispose removes that registration, so it belongs after
 * ObserveApplicationStopping.
 */
using CyvaRio.Infra.Hosting.LifetimeEventHandlers;

namespace CyvaRio.Infra.Hosting;

public sealed class ApplicationLifetimeObserver : IApplicationLifetimeObserver, IDisposable
{
    private readonly IApplicationStoppingToken _applicationStoppingToken;
    private readonly IApplicationStoppingHandler _applicationStoppingHandler;
    private CancellationTokenRegistration _stoppingEventRegistration;

    public ApplicationLifetimeObserver(IApplicationStoppingToken applicationStoppingToken,
        IApplicationStoppingHandler applicationStoppingHandler)
    {
        _applicationStoppingToken = applicationStoppingToken;
        _applicationStoppingHandler = applicationStoppingHandler;
    }

    public void ObserveApplicationStopping(CancellationToken cancellationToken)
    {
        // Only the concrete ApplicationStoppingToken has a settable ApplicationStopping. Any other
        // implementation is left untouched and keeps whatever token it already had.
        if (_applicationStoppingToken is ApplicationStoppingToken token)
        {
            token.ApplicationStopping = cancellationToken;
        }

        _stoppingEventRegistration = cancellationToken.Register(async () =>
            await _applicationStoppingHandler.HandleStopping());
    }

    public void Dispose()
    {
        // If ObserveApplicationStopping was never called, the registration is the default value
        // and Unregister does nothing.
        _stoppingEventRegistration.Unregister();
    }
}
