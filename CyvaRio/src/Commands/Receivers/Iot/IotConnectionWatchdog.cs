using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.Network;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Infra.TaskAbstraction;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Receivers.Iot
{
    public sealed class IotConnectionWatchdog :
        IIotConnectionWatchdog,
        IDisposable,
        IHandleNotification<AgentStartingEvent>,
        IHandleNotification<AgentSettingsUpdated>,
        IHandleNotification<SystemResumedEvent>
    {
        // Periodic check even when no event arrives at all: confirming the connection is alive
        // is the watchdog's core job.
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(120);
        // Trailing debounce for network-change events only: these can arrive in bursts. Each event
        // resets the timer, so only the last event of a burst triggers a check + port reset, once
        // the link has settled for this long.
        private static readonly TimeSpan NetworkChangeDebounce = TimeSpan.FromSeconds(4);

        private readonly IIotConnect _iotConnect;
        private readonly IStoppableTaskFactory _stoppableTaskFactory;
        private readonly IDelayProvider _delayProvider;
        private readonly INetworkChangeNotifier _networkNotifier;
        private readonly IIotPortSelector _portSelector;
        private readonly IAgentSettings _agentSettings;
        private readonly IApplicationStoppingToken _applicationStoppingToken;
        private readonly ILogger<IotConnectionWatchdog> _logger;

        private readonly object _lifecycleLock = new();

        private StoppableTask _watchdogTask;
        private volatile bool _running;
        private long _generation;

        public IotConnectionWatchdog(
            IIotConnect iotConnect,
            IStoppableTaskFactory stoppableTaskFactory,
            IDelayProvider delayProvider,
            INetworkChangeNotifier networkNotifier,
            IIotPortSelector portSelector,
            IAgentSettings agentSettings,
            IApplicationStoppingToken applicationStoppingToken,
            ILogger<IotConnectionWatchdog> logger)
        {
            _iotConnect = iotConnect;
            _stoppableTaskFactory = stoppableTaskFactory;
            _delayProvider = delayProvider;
            _networkNotifier = networkNotifier;
            _portSelector = portSelector;
            _agentSettings = agentSettings;
            _applicationStoppingToken = applicationStoppingToken;
            _logger = logger;
        }

        /// <summary>
        /// Starts the watchdog on agent start when the agent is active and the watchdog is enabled.
        /// </summary>
        public ValueTask Handle(AgentStartingEvent notification)
        {
            if (_agentSettings.Status == AgentStatus.Active)
            {
                if (_agentSettings.IotWatchdogEnabled)
                    Start();
                else
                    _logger.LogInformation("IoT connection watchdog disabled by agent settings");
            }

            return ValueTask.CompletedTask;
        }

        public ValueTask Handle(AgentSettingsUpdated notification)
        {
            switch (_agentSettings.Status)
            {
                case AgentStatus.Active:
                    if (_agentSettings.IotWatchdogEnabled)
                        Start();
                    else
                    {
                        // Only log when toggling OFF a watchdog that actually
                        // IS running, so a same-value re-assert doesn't
                        // relog the same "disabled" line.
                        var wasRunning = _running;

                        Stop();

                        if (wasRunning)
                            _logger.LogInformation("IoT connection watchdog disabled by agent settings");
                    }
                    break;
                case AgentStatus.NotActive:
                    Stop();
                    break;
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// After a system resume, resets the reachable port and checks the connection right away.
        /// </summary>
        public ValueTask Handle(SystemResumedEvent notification)
        {
            if (!_agentSettings.IotWatchdogEnabled)
                return ValueTask.CompletedTask;

            _logger.LogInformation("IoT watchdog observed a system resume");
            // Only the port selector is reset when the watchdog is disabled-by-check; Start is not
            // required, so a resume acts even if the watchdog was never started but is enabled.
            _portSelector.ResetReachablePort(); // the device's network can change across sleep/wake
            // Fire-and-forget, because CheckNowAsync logs every exception itself and the handler
            // must return without waiting on the network.
            _ = CheckNowAsync(ConnectionCheckReason.SystemResumed);
            return ValueTask.CompletedTask;
        }

        public void Start()
        {
            lock (_lifecycleLock)
            {
                // A repeated Start, for example from a settings re-assert, is a no-op while a task
                // exists, so the handler is never subscribed twice.
                if (_watchdogTask != null)
                    return;

                _networkNotifier.NetworkChanged += OnNetworkChanged;
                _networkNotifier.Start();
                _watchdogTask = _stoppableTaskFactory.From(async cancellationToken =>
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // The first periodic check comes one interval after Start, not right away.
                        await _delayProvider.Delay(CheckInterval, cancellationToken);

                        if (cancellationToken.IsCancellationRequested)
                            break;

                        await CheckNowAsync(ConnectionCheckReason.Periodic);
                    }
                });

                // Set last, under the lock, so the debounced check sees running only after the
                // subscription and the task exist.
                _running = true;
            }
        }

        public void Stop()
        {
            lock (_lifecycleLock)
            {
                // Stop can be called when the watchdog is not running, for example by Dispose or a
                // NotActive update. The notifier must accept Stop without a matching Start.
                _networkNotifier.Stop();
                _networkNotifier.NetworkChanged -= OnNetworkChanged;
                _watchdogTask?.Dispose();
                _watchdogTask = null;
                _running = false;

                // Invalidate any debounced network-change task still waiting out its delay, so a change
                // that arrived just before Stop can't sneak through and check on a disabled watchdog.
                Interlocked.Increment(ref _generation);
            }
        }

        public async ValueTask CheckNowAsync(ConnectionCheckReason reason)
        {
            try
            {
                await _iotConnect.CheckConnectionAsync(reason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IoT connection watchdog check failed for {Reason}, loop continues", reason);
            }
        }

        private void OnNetworkChanged()
        {
            _logger.LogInformation("IoT watchdog observed a network change");
            // Each event takes a new generation, so any older pending debounce sees a mismatch and
            // drops out. Only the last event of a burst is checked.
            _ = DebouncedNetworkCheckAsync(Interlocked.Increment(ref _generation));
        }

        private async Task DebouncedNetworkCheckAsync(long generation)
        {
            try
            {
                // The debounce honours only application stop. Stop is detected after the delay
                // through the generation and the running flag.
                await _delayProvider.Delay(NetworkChangeDebounce, _applicationStoppingToken.ApplicationStopping);

                if (Interlocked.Read(ref _generation) != generation)
                    return; // superseded by a newer event, or the watchdog was stopped

                // Covers a change seen after Stop bumped the generation but delivered before
                // unsubscription took effect.
                if (!_running)
                    return;

                _portSelector.ResetReachablePort(); // the reachable port may differ on the new network
                await CheckNowAsync(ConnectionCheckReason.NetworkChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IoT watchdog debounced network-change check failed");
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
