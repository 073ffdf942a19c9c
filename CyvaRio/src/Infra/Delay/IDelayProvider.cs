/*
 * Waits for a span of time through an abstraction, and the wait can be cancelled by token.
 */
namespace CyvaRio.Infra.Delay;

public interface IDelayProvider
{
    ValueTask Delay(TimeSpan time, CancellationToken cancellationToken = default);
}
