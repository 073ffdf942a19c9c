/*
 * Brings the agent up in a fixed order: it watches the host's stopping token, loads the stored
 * settings, reports the start to the server and applies the settings in the reply, then publishes
 * AgentStartingEvent and starts the background sync. Run holds all the sequencing and is meant to
 * be called once at start-up. The settings status it tests and logs is read only after the reply
 * has been applied and the event published.
 */
using CyvaRio.Apis;
using CyvaRio.Infra.Communication;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using CyvaRio.Settings.Sync;
using Microsoft.Extensions.Hosting;

namespace CyvaRio;

/// <summary>
/// Starts the agent: loads the settings, reports Starting and applies the server's reply, tells the
/// receivers and runners that the agent is starting, and starts the sync loop and the resume
/// detector. A missing settings file or a silent server is logged and the agent goes on with what
/// it has.
/// </summary>
public class Agent : IAgent
{
    private readonly IApplicationLifetimeObserver _applicationLifetimeObserver;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IAgentSettingsManager _agentSettingsManager;
    private readonly IAgentSettings _agentSettings;
    private readonly IAgentApi _agentApi;
    private readonly IAgentSettingsSyncService _agentSettingsSyncService;
    private readonly IEventAggregator _eventAggregator;
    private readonly ISystemResumeDetector _systemResumeDetector;
    private readonly ILogger<Agent> _logger;

    public Agent(IApplicationLifetimeObserver applicationLifetimeObserver,
        IHostApplicationLifetime hostApplicationLifetime,
        IAgentSettingsManager agentSettingsManager,
        IAgentSettings agentSettings,
        IAgentApi agentApi,
        IAgentSettingsSyncService agentSettingsSyncService,
        IEventAggregator eventAggregator,
        ISystemResumeDetector systemResumeDetector,
        ILogger<Agent> logger)
    {
        _applicationLifetimeObserver = applicationLifetimeObserver;
        _hostApplicationLifetime = hostApplicationLifetime;
        _agentSettingsManager = agentSettingsManager;
        _agentSettings = agentSettings;
        _agentApi = agentApi;
        _agentSettingsSyncService = agentSettingsSyncService;
        _eventAggregator = eventAggregator;
        _systemResumeDetector = systemResumeDetector;
        _logger = logger;
    }

    public async Task Run()
    {
        _logger.LogInformation("Agent {Version} starting", _agentSettings.Version);
        // Registered before anything is awaited, so the stopping token is watched through all the
        // later start steps too.
        _applicationLifetimeObserver.ObserveApplicationStopping(_hostApplicationLifetime.ApplicationStopping);

        // Settings must be loaded before Starting, because the lifetime request is built from the
        // agent id, account id and version they hold.
        await _agentSettingsManager.Initialize();

        var startingResponse = await _agentApi.Starting();
        // A Timeout, a ServerError, or an Ok that has no body leaves the stored settings in place.
        // The start goes on either way.
        if (startingResponse.Status == ResponseStatus.Ok && startingResponse.Value is not null)
        {
            await _agentSettingsSyncService.UpdateSettings(startingResponse.Value);
        }
        else
        {
            _logger.LogWarning("Reporting the agent start failed: {Status}, going on with the stored settings", startingResponse.Status);
        }

        // Published only after the settings step, so handlers of the event see whichever settings
        // are current by then.
        await _eventAggregator.Publish(new AgentStartingEvent());

        // The sync loop's task is discarded, not awaited, so Run returns while the loop keeps
        // going in the background.
        _ = _agentSettingsSyncService.StartSyncLoop();
        // Checked after the server's reply has been applied. An agent that is not Active does not
        // start the resume detector.
        if (_agentSettings.Status == AgentStatus.Active)
        {
            _systemResumeDetector.Start();
        }

        _logger.LogInformation("Agent started, status: {Status}", _agentSettings.Status);
    }
}
