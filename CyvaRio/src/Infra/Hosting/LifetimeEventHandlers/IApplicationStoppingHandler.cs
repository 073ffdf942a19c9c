/*
 * Runs asynchronous work when the application is stopping.
 */
namespace CyvaRio.Infra.Hosting.LifetimeEventHandlers;

public interface IApplicationStoppingHandler
{
    Task HandleStopping();
}
