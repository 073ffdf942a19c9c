/*
 * Runs the agent's hosted service with a FakeAgentApi in place of the server. The first test
 * starts the host, then polls with Eventually.True until the starting notification has arrived,
 * the server's settings are saved, the log level is switched, a trace has reached the server and a
 * log file exists, and after the stop until Stopping was called once. The second test drives
 * SystemResumeDetector with a SteppingClock that is both its clock and its delay provider, so a
 * set jump looks like time that passed while it waited.
 */
using CyvaRio.Apis;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Infra.TaskAbstraction;
using CyvaRio.Infra.Time;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using CyvaRio.Settings.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog.Core;
using Serilog.Events;

namespace CyvaRio.Tests;

public class AgentServiceTests
{
    [Fact]
    public async Task Start_AppliesAndSavesTheServersSettings_TellsTheHandlers_LogsToFileAndServer_AndReportsTheStop()
    {
        var agentApi = new FakeAgentApi
        {
            Settings = new AgentSyncDataDto
            {
                Status = AgentStatus.Active, Environment = "Stage", LogVerbosity = "Debug", CustomerId = 5,
                PubNubSettings = new(), RecurringCommands = [], IotWatchdogEnabled = false
            }
        };
        var starting = new Recorder<AgentStartingEvent>();
        using var agent = new TestAgent(isCli: false, withLogging: true, configure: services =>
        {
            services.AddSingleton<IAgentApi>(agentApi);
            services.AddSingleton<IHandleNotification<AgentStartingEvent>>(starting);
        });
        await TestPackages.WriteSettings(agent, Guid.NewGuid());

        await agent.Host.StartAsync();

        Assert.True(await Eventually.True(() => starting.Count == 1));
        var settings = await agent.Get<IAgentSettingsRepository>().Read();
        Assert.Equal((AgentStatus.Active, "Stage", "Debug", 5L), (settings.Status, settings.Environment, settings.LogVerbosity, settings.CustomerId));
        // The server's LogVerbosity "Debug" is expected to set the shared level switch to Debug.
        Assert.Equal(LogEventLevel.Debug, agent.Get<LoggingLevelSwitch>().MinimumLevel);
        Assert.True(await Eventually.True(() => agentApi.Traces.Contains("Agent started, status: {Status}")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(agent.BasePath, "logs"), "agent*.txt"));

        await agent.Host.StopAsync();

        Assert.True(await Eventually.True(() => agentApi.Count(nameof(IAgentApi.Stopping)) == 1));
    }

    [Fact]
    public async Task ResumeDetector_PublishesAResume_WhenTheClockJumpedWhileItWaited_UntilTheAgentIsNotActive()
    {
        var resumed = new Recorder<SystemResumedEvent>();
        using var agent = new TestAgent(isCli: false, configure: services =>
        {
            services.AddSingleton<IAgentApi>(new FakeAgentApi());
            services.AddSingleton<IHandleNotification<SystemResumedEvent>>(resumed);
        });
        var clock = new SteppingClock();
        // The same clock serves as time provider and delay provider, so each wait of d moves the
        // read time by exactly d unless a jump is set.
        var detector = new SystemResumeDetector(agent.Get<IStoppableTaskFactory>(), clock, clock, agent.Get<IAgentSettings>(),
            agent.Get<IEventAggregator>(), NullLogger<SystemResumeDetector>.Instance);

        detector.Start();
        // Three steps first so the detector is already in its loop; then two more steps so the
        // jumped step and the next one have passed, e.g. a one-minute delay moves the clock 31
        // minutes.
        await clock.WaitForSteps(3);
        clock.JumpOnNextStep(TimeSpan.FromMinutes(30));
        await clock.WaitForSteps(clock.Steps + 2);

        Assert.Equal(1, resumed.Count);

        // The settings file must exist before UpdateSettings; then NotActive is saved and the
        // detector is told through Handle.
        await TestPackages.WriteSettings(agent, Guid.NewGuid());
        await agent.Get<IAgentSettingsManager>().UpdateSettings(new AgentSettingsReceived { Status = AgentStatus.NotActive });
        await detector.Handle(new AgentSettingsUpdated());
        clock.JumpOnNextStep(TimeSpan.FromMinutes(30));
        // About fifteen 20 ms steps, enough for the jump to be seen if the detector were still
        // publishing.
        await Task.Delay(300);

        Assert.Equal(1, resumed.Count);
    }

    /// <summary>
    /// A clock that moves on by each delay it is asked to wait, and by a jump when one is set.
    /// </summary>
    private sealed class SteppingClock : ITimeProvider, IDelayProvider
    {
        private DateTime _now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private TimeSpan _jump;
        private int _steps;

        public DateTime GetTime() => _now;

        public DateTimeOffset GetLocalTime() => _now;

        public void JumpOnNextStep(TimeSpan jump) => _jump = jump;

        public int Steps => _steps;

        public Task WaitForSteps(int steps) => Eventually.True(() => _steps >= steps);

        /// <summary>
        /// Each step waits 20 ms of real time, then adds the asked delay and any set jump; the jump
        /// is cleared so it counts for one step only.
        /// </summary>
        public async ValueTask Delay(TimeSpan time, CancellationToken cancellationToken = default)
        {
            await Task.Delay(20, cancellationToken);
            _now += time + _jump;
            _jump = TimeSpan.Zero;
            _steps++;
        }
    }
}

/// <summary>
/// Counts notifications with Interlocked so handlers called from more than one thread still give
/// the right total.
/// </summary>
internal sealed class Recorder<T> : IHandleNotification<T>
{
    private int _count;

    public int Count => _count;

    public ValueTask Handle(T notification)
    {
        Interlocked.Increment(ref _count);
        return ValueTask.CompletedTask;
    }
}
