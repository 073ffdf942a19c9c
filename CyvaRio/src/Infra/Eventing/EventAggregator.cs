/*
 * Publishes a notification to every IHandleNotification<T> registered in the service provider.
 * Each handler runs in its own wrapper that logs failures, so one failing handler does not affect
 * the others. Publish starts the handlers but does not wait for them to finish.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Infra.Eventing;

public class EventAggregator : IEventAggregator
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<EventAggregator> _logger;

    public EventAggregator(IServiceProvider serviceProvider, ILogger<EventAggregator> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public ValueTask Publish<T>(T notification)
    {
        // ToList resolves the handlers once, so counting and running them use the same instances.
        var handlers = _serviceProvider.GetServices<IHandleNotification<T>>().ToList();
        if (handlers.Count is 0)
            return ValueTask.CompletedTask;

        // Each lambda runs on the calling thread until its first await that has not finished. The
        // WhenAll task is not awaited, so Publish returns before the asynchronous work of the
        // handlers completes, and later failures are only logged.
        Task.WhenAll(handlers.Select(async h =>
        {
            try
            {
                await h.Handle(notification);
            }
            catch (Exception e)
            {
                // Only the type name of the notification is logged, not its content.
                _logger.LogError(e, "Failed handling notification: {Notification}, handler: {Handler}", typeof(T).Name, h.GetType().Name);
            }
        }));

        return ValueTask.CompletedTask;
    }

    public async Task Publish<T>(IEnumerable<T> notifications)
    {
        // Each inner Publish returns a ValueTask that has already completed. This therefore
        // finishes once every notification's handlers have started, not once they have finished.
        await Task.WhenAll(notifications.Select(notification => Publish<T>(notification).AsTask()));
    }
}
