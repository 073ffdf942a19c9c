/*
 * Publishes a notification of any type T as an asynchronous operation.
 */
namespace CyvaRio.Infra.Eventing;

public interface IEventAggregator
{
    ValueTask Publish<T>(T notification);
}
