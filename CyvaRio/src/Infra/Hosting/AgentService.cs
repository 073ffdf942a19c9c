using Microsoft.Extensions.Hosting;

namespace CyvaRio.Infra.Hosting;

/// <summary>
/// Runs the agent in the service host.
/// </summary>
internal sealed class AgentService(IAgent agent) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => agent.Run();
}
