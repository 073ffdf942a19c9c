/*
 * When the application stops, reports this to the agent API and logs the resulting status at debug
 * level. The API call is awaited, so its exceptions reach the caller of HandleStopping.
 */
using CyvaRio.Apis;
using CyvaRio.Infra.Eventing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Infra.Hosting.LifetimeEventHandlers;

public class ApplicationStoppingHandler : IApplicationStoppingHandler
{
    private readonly IAgentApi _agentApi;
    private readonly ILogger<ApplicationStoppingHandler> _logger;

    public ApplicationStoppingHandler(IAgentApi agentApi, ILogger<ApplicationStoppingHandler> logger)
    {
        _agentApi = agentApi;
        _logger = logger;
    }

    public async Task HandleStopping()
    {
        _logger.LogDebug("Handle application stopping");
        var stoppingResult = await _agentApi.Stopping();
        // Only the status of the result is logged.
        _logger.LogDebug("Report stopping event result: {Result}", stoppingResult.Status);
    }
}
