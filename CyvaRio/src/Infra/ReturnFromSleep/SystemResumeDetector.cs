/*
 * Runs a background loop while the agent's settings report it active. The loop compares the clock
 * between timed checks to tell that the machine was asleep, and then publishes SystemResumedEvent
 * through the event aggregator. Each AgentSettingsUpdated notification starts or stops the loop
 * from the current status. Start and Stop share a lock, so there is at most one loop at a time.
 */
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.TaskAbstraction;
using CyvaRio.Infra.Time;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;

namespace CyvaRio.Infra.ReturnFromSleep;

/// <summary>
/// Wakes every CheckInterval; when the clock moved on by much more than that, the machine slept in
/// between, and SystemResumedEvent is published. Runs while the agent is active.
/// </summary>
public sealed class SystemResumeDetector : ISystemResumeDetector
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SleepThreshold = TimeSpan.FromSeconds(60);

    private readonly IStoppableTaskFactory _stoppableTaskFactory;
    private readonly IDelayProvider _delayProvider;
    private readonly ITimeProvider _timeProvider;
    private readonly IAgentSettings _agentSettings;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILogger<SystemResumeDetector> _logger;
    private readonly object _lock = new();
    private StoppableTask _detection;

    public SystemResumeDetector(IStoppableTaskFactory stoppableTaskFactory, IDelayProvider delayProvider,
        ITimeProvider timeProvider, IAgentSettings agentSettings, IEventAggregator eventAggregator,
        ILogger<SystemResumeDetector> logger)
    {
        _stoppableTaskFactory = stoppableTaskFactory;
        _delayProvider = delayProvider;
        _timeProvider = timeProvider;
        _agentSettings = agentSettings;
        _eventAggregator = eventAggregator;
        _logger = logger;
    }

    public ValueTask Handle(AgentSettingsUpdated notification)
    {
        // Statuses other than Active and NotActive leave the loop as it is.
        switch (_agentSettings.Status)
        {
            case AgentStatus.Active:
                Start();
                break;
            case AgentStatus.NotActive:
                Stop();
                break;
        }

        return ValueTask.CompletedTask;
    }

    public void Start()
    {
        lock (_lock)
        {
            // ??= creates the loop only when none exists, so repeated Active updates keep the
            // running one.
            _detection ??= _stoppableTaskFactory.From(DetectResume);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Stop on an already stopped detector disposes nothing. Clearing the field lets Start
            // create a new loop.
            _detection?.Dispose();
            _detection = null;
        }
    }

    private async ValueTask DetectResume(CancellationToken cancellationToken)
    {
        var lastCheck = _timeProvider.GetTime();
        while (!cancellationToken.IsCancellationRequested)
        {
            await _delayProvider.Delay(CheckInterval, cancellationToken);
            // A stop seen after the delay returns without reading the clock or publishing.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var now = _timeProvider.GetTime();
            // The limit is 10 s plus 60 s. With the last check at 0 s and now at 75 s, the 75 s
            // gap exceeds 70 s and a resume is published; an ordinary 10.5 s gap is not.
            if (now - lastCheck > CheckInterval + SleepThreshold)
            {
                _logger.LogInformation("System resumed after {Gap} without a check", now - lastCheck);
                await _eventAggregator.Publish(new SystemResumedEvent());
            }

            // lastCheck moves on after every check, resumed or not, so one long sleep publishes
            // once and the next gap is measured from here.
            lastCheck = now;
        }
    }

    public void Dispose() => Stop();
}
