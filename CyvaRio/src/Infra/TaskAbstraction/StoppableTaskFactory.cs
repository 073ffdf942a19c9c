/*
 * Builds each StoppableTask with the application-stopping token, so every loop it starts also ends
 * when the host stops.
 */
using CyvaRio.Infra.Hosting;

namespace CyvaRio.Infra.TaskAbstraction;

public class StoppableTaskFactory(IApplicationStoppingToken applicationStoppingToken, ILogger<StoppableTask> logger)
    : IStoppableTaskFactory
{
    public StoppableTask From(Func<CancellationToken, ValueTask> taskBuilder) =>
        new(taskBuilder, applicationStoppingToken.ApplicationStopping, logger);
}
