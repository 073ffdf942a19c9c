/*
 * Named, ordered health check whose execution returns a sequence of statuses.
 */
namespace CyvaRio.Cli.HealthCheck;

public interface IHealthCheck
{
    int Order { get; }

    string Name { get; }

    string Description { get; }

    ValueTask<IEnumerable<HealthStatus>> Execute();
}
