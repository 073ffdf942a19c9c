/*
 * Reports whether the API server answers a health request, adding one status per call. Execute
 * first initializes the settings manager and then calls the API. An Ok response counts as healthy,
 * a Timeout is reported as unreachable, and any other status as unavailable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRio.Apis;
using CyvaRio.Infra.Communication;
using CyvaRio.Settings;

namespace CyvaRio.Cli.HealthCheck;

public class ApiServerHealthCheck : IHealthCheck
{
    private readonly List<HealthStatus> _healthStatuses = new();

    private readonly IAgentApi _agentApi;
    private readonly IAgentSettingsManager _agentSettingsManager;

    public ApiServerHealthCheck(IAgentApi agentApi,
                                IAgentSettingsManager agentSettingsManager)
    {
        _agentApi = agentApi;
        _agentSettingsManager = agentSettingsManager;
    }

    public async ValueTask<IEnumerable<HealthStatus>> Execute()
    {
        // Exceptions from initialization or from the API call are not caught here.
        await _agentSettingsManager.Initialize(true);

        var response = await _agentApi.HealthCheck();
        var healthStatus = response.Status switch
        {
            ResponseStatus.Ok => new HealthStatus(true, "Server responded."),
            ResponseStatus.Timeout => new HealthStatus(false, "Server unreachable."),
            _ => new HealthStatus(false, "Server unavailable.")
        };

        _healthStatuses.Add(healthStatus);

        return _healthStatuses;
    }

    public int Order => 3;
    public string Name => "Galromex server test";
    public string Description => "Checks that the Galromex server available.";
}
