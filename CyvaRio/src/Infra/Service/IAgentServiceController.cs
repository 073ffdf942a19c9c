/*
 * Starts, stops or restarts the agent service asynchronously.
 */
namespace CyvaRio.Infra.Service;

public interface IAgentServiceController
{
    Task RestartAsync();

    Task StopAsync();

    Task StartAsync();
}
