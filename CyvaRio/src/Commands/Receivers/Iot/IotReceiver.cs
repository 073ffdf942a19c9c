/*
 * Drives the AWS IoT receiver through provisioning, connecting and pausing, in response to agent
 * events and to connect and disconnect commands. Agent start, settings updates and the no-commands
 * interval event call StartIotAsync. Under a single-permit semaphore it loops: it provisions,
 * tries to connect on success, and otherwise waits an interval chosen from the provision result.
 * The shared _cts ends a cycle; a successful connection, an inactive agent, a closed pause gate or
 * StopIotAsync cancels it. DisconnectAsync stores a pause expiration, disconnects and starts a
 * timer that polls the pause gate and restarts the cycle once it opens.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Commands.Receivers.Iot.Provisions;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.TaskAbstraction;
using CyvaRio.Infra.Time;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Receivers.Iot;

public sealed class IotReceiver : BaseReceiver, IDisposable
{
    private readonly ILogger<IotReceiver> _logger;
    private readonly IIotProvision _iotProvision;
    private readonly IAgentSettings _agentSettings;
    private readonly IProvisionIntervalResolve _intervalResolver;
    private readonly IIotSettingsFactory _iotSettingsFactory;
    private readonly IIotRepository _iotRepository;
    private readonly IIotConnect _iotConnect;
    private readonly IIotPauseGate _pauseGate;
    private readonly ITimeProvider _timeProvider;
    /// <summary>
    /// Token source for the current cycle, replaced each time StartIotAsync wins the permit and
    /// cancelled to end that cycle's loop.
    /// </summary>
    private CancellationTokenSource _cts;
    private readonly IDelayProvider _delayProvider;
    private readonly IStoppableTaskFactory _stoppableTaskFactory;
    /// <summary>
    /// Background pause timer started by DisconnectAsync; null when no pause is running.
    /// </summary>
    private StoppableTask? _pauseIotConnect;
    /// <summary>
    /// One permit, so at most one provisioning cycle runs; StartIotAsync tries without waiting,
    /// while StopIotAsync waits up to ProvisionSemaphoreTimeout.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreProvision;

    // Maximum slice of a pause before the pause gate is checked again.
    private static readonly TimeSpan MaxPauseWaitSlice = TimeSpan.FromMinutes(1);

    // Bounded wait on the shared provisioning lock when disconnecting.
    private static readonly TimeSpan ProvisionSemaphoreTimeout = TimeSpan.FromSeconds(60);

    public IotReceiver(ILogger<IotReceiver> logger, IIotProvision iotProvision,
        IAgentSettings agentSettings, IProvisionIntervalResolve intervalResolver, IIotConnect iotConnect,
        IDelayProvider delayProvider, IStoppableTaskFactory stoppableTaskFactory, IIotSettingsFactory iotSettingsFactory,
        IIotRepository iotRepository, IReceiversPendingCommands receiversPendingCommands, IIotPauseGate pauseGate,
        ITimeProvider timeProvider) : base(receiversPendingCommands, ReceiverType.AwsIot)
    {
        _semaphoreProvision = new SemaphoreSlim(1, 1);
        _intervalResolver = intervalResolver;
        _iotProvision = iotProvision;
        _agentSettings = agentSettings;
        _logger = logger;
        _iotConnect = iotConnect;
        _delayProvider = delayProvider;
        _iotSettingsFactory = iotSettingsFactory;
        _iotRepository = iotRepository;
        _stoppableTaskFactory = stoppableTaskFactory;
        _pauseGate = pauseGate;
        _timeProvider = timeProvider;
    }

    public override async ValueTask Handle(AgentStartingEvent notification)
    {
        if (_agentSettings.Status != AgentStatus.Active)
        {
            return;
        }

        // Stores the starting environment so a later settings update can detect a change; if the
        // agent starts inactive this stays null and the first update counts as no change.
        _lastEnvironment = _agentSettings.Environment;
        await StartIotAsync();
    }

    public override async ValueTask Handle(AgentSettingsUpdated notification)
    {
        switch (_agentSettings.Status)
        {
            case AgentStatus.Active:
                // Runs before the start so an old connection is dropped when the environment
                // changed, and StartIotAsync then provisions for the new one.
                await DisconnectIfEnvironmentChanged();
                await StartIotAsync();
                break;
            case AgentStatus.NotActive:
                await StopIotAsync();
                break;
            default:
                break;
        }
    }

    private string? _lastEnvironment;

    private async ValueTask DisconnectIfEnvironmentChanged()
    {
        var currentEnvironment = _agentSettings.Environment;
        // No previous value means no change, and case is ignored, so going from "Prod" to "prod"
        // keeps the connection.
        bool environmentChanged = _lastEnvironment != null && !_lastEnvironment.Equals(currentEnvironment, StringComparison.OrdinalIgnoreCase);
        _lastEnvironment = currentEnvironment;

        if (!environmentChanged)
        {
            return;
        }

        _logger.LogInformation("IoT environment changed to {Environment}, disconnecting", currentEnvironment);
        await StopIotAsync();
    }

    public override async ValueTask Handle(NoCommandsIntervalElapsedEvent notification)
    {
        // Events meant for other receiver types are ignored.
        if (notification.Receiver != Type)
        {
            return;
        }

        if (_agentSettings.Status == AgentStatus.Active)
        {
            await StartIotAsync();
        }
    }

    // WaitAsync(TimeSpan.Zero) is a non-blocking try-acquire: when a provisioning
    // cycle is already running, the start is skipped.
    private async ValueTask StartIotAsync()
    {
        bool hasSemaphoreLock = false;
        try
        {
            hasSemaphoreLock = await _semaphoreProvision.WaitAsync(TimeSpan.Zero);
            if (!hasSemaphoreLock)
            {
                _logger.LogDebug("IoT start skipped - a provisioning cycle is already in progress");
                return;
            }

            // A fresh source per cycle means a cancel aimed at an earlier cycle cannot end this
            // one; disposing the old source is why SafeCancelAsync tolerates
            // ObjectDisposedException.
            Interlocked.Exchange(ref _cts, new CancellationTokenSource())?.Dispose();

            while (!_cts.IsCancellationRequested)
            {
                // Inactive status or a closed pause gate ends the cycle and cancels the token, so
                // no further timed recheck is scheduled. A running pause timer is kept, so it
                // starts a cycle when the pause is over.
                if (_agentSettings.Status == AgentStatus.NotActive || !await ShouldConnect())
                {
                    var currentCts = _cts;
                    if (currentCts != null)
                    {
                        await SafeCancelAsync(currentCts);
                    }

                    return;
                }

                var provisionResult = await _iotProvision.EnsureProvisionedAsync();

                // Only the two certificate results lead to a connect attempt, and only if the
                // cycle was not cancelled during provisioning; any other result goes on to the
                // retry delay.
                if (!_cts.IsCancellationRequested &&
                    provisionResult is ProvisionResult.CertificateExists or ProvisionResult.CertificateCreated)
                {
                    _logger.LogInformation("IoT provisioning successfully finished");
                    await ConnectIotAsync();
                }

                // ConnectIotAsync cancels _cts after a successful connect, so this break ends the
                // loop after a connection as well as after a stop.
                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                // The retry wait depends on the provision result and is given the cycle token, so
                // a cancel can reach it.
                var intervalToProvision = _intervalResolver.ResolveInterval(provisionResult);
                _logger.LogWarning("Provision timer's interval is reset to: {Interval} minutes", intervalToProvision);

                await _delayProvider.Delay(intervalToProvision, _cts.Token);
            }

            // Reached only when the loop ends through cancellation, such as after a successful
            // connect.
            StopPauseInterval();
        }
        catch (Exception e)
        {
            // Every exception is logged here and not rethrown, so the event handlers and the pause
            // timer get none back, and the finally still frees the permit.
            _logger.LogError(e, "IoT receiver's processing failed: {Message}", e.Message);
        }
        finally
        {
            if (hasSemaphoreLock)
            {
                _semaphoreProvision.Release();
            }
        }
    }

    private async ValueTask ConnectIotAsync()
    {
        // Any result other than Failure counts as connected.
        bool isConnected = await _iotConnect.EnsureConnectedAsync() != ConnectResult.Failure;
        if (!isConnected)
        {
            return;
        }

        var stillCurrentCts = _cts;
        if (stillCurrentCts != null)
        {
            // Cancelling here is what ends the StartIotAsync loop that called this method.
            await SafeCancelAsync(stillCurrentCts);
        }

        _logger.LogInformation("IoT connection successfully finished");
    }

    private async Task StopIotAsync()
    {
        bool semaphoreAcquired = false;

        try
        {
            // Cancel first so a running cycle sees its token cancelled and can release the permit
            // that the wait below needs.
            var cts = _cts;
            if (cts != null)
            {
                await SafeCancelAsync(cts);
            }

            // Bounded wait: on timeout the device is disconnected anyway.
            semaphoreAcquired = await _semaphoreProvision.WaitAsync(ProvisionSemaphoreTimeout);

            if (!semaphoreAcquired)
            {
                _logger.LogWarning(
                    "IoT disconnecting without the provisioning lock - a cycle is still in progress");
            }

            _logger.LogInformation("IoT going to disconnect");
            _iotConnect.Disconnect();
            _logger.LogInformation("IoT disconnected");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "IoT disconnection failed: {Message}", e.Message);
        }
        finally
        {
            if (semaphoreAcquired)
            {
                _semaphoreProvision.Release();
            }
        }
    }

    private void StartPauseInterval(TimeSpan interval)
    {
        // A call made while a timer already exists is ignored; DisconnectAsync stops any old timer
        // before calling this.
        if (_pauseIotConnect == null)
        {
            _pauseIotConnect = _stoppableTaskFactory.From(async cancellationToken =>
            {
                _logger.LogInformation("IoT is going to pause for {Interval} minutes", interval);

                // Wait in slices and ask the pause gate after each one whether
                // connecting is allowed again.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The slice is the smaller of the interval and one minute and stays the same
                    // on each pass: with 10 min 2 s the gate is asked every minute, and with 30 s
                    // every 30 s.
                    var remaining = interval < MaxPauseWaitSlice ? interval : MaxPauseWaitSlice;
                    await _delayProvider.Delay(remaining, cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        if (!await _pauseGate.ConnectAllowedAsync())
                        {
                            // A closed gate means another slice, so the timer keeps polling until
                            // the gate opens or the timer is stopped.
                            continue;
                        }

                        _logger.LogInformation("IoT pause finished");
                        // StartIotAsync catches its own errors, so the handler below mostly sees
                        // failures from the gate.
                        await StartIotAsync();
                        return;
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogError(e, "IoT pause re-check failed, retrying next slice");
                    }
                }
            });
        }
    }


    private void StopPauseInterval()
    {
        _pauseIotConnect?.Dispose();
        // Clearing the field lets StartPauseInterval create a new timer.
        _pauseIotConnect = null;
    }


    private ValueTask<bool> ShouldConnect()
    {
        return _pauseGate.ConnectAllowedAsync();
    }

    public override async ValueTask ConnectAsync()
    {
        if (_agentSettings.Status != AgentStatus.Active)
        {
            _logger.LogInformation("IoT won't connect because an agent is inactive");
            return;
        }

        // Stops any pause timer and stores the current time as the pause expiration, so a connect
        // command ends a pause before starting a cycle.
        StopPauseInterval();
        var dataPath = _iotSettingsFactory.GetSettings(_agentSettings.Environment).DataPath;
        await _iotRepository.UpdatePauseExpiration(dataPath, _timeProvider.GetTime());

        await StartIotAsync();
    }


    public override async ValueTask DisconnectAsync(TimeSpan pauseTime)
    {
        // A negative pause disconnects without storing an expiration or starting a timer, so no
        // timer restarts the cycle.
        if (pauseTime < TimeSpan.Zero)
        {
            StopPauseInterval();
            await StopIotAsync();
            return;
        }

        StopPauseInterval();
        var dataPath = _iotSettingsFactory.GetSettings(_agentSettings.Environment).DataPath;
        // Stores now plus the pause; a 10-minute pause stores an expiration 10 minutes ahead.
        await _iotRepository.UpdatePauseExpiration(dataPath, _timeProvider.GetTime().AddMinutes(pauseTime.TotalMinutes));

        await StopIotAsync();
        // The timer gets 2 seconds more than the stored pause: 10 minutes becomes 10 min 2 s, and
        // that length sets its slice.
        StartPauseInterval(pauseTime.Add(TimeSpan.FromSeconds(2)));
    }

    private static async Task SafeCancelAsync(CancellationTokenSource cts)
    {
        try
        {
            // A concurrent StartIotAsync may already have disposed this source after replacing it,
            // so that case is ignored.
            await cts.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private int _semaphoreProvisionDisposed;

    public void Dispose()
    {
        // The interlocked counter lets only the first call release resources; later calls return
        // at once.
        if (_semaphoreProvision == null ||
            Interlocked.Increment(ref _semaphoreProvisionDisposed) > 1)
        {
            return;
        }

        StopPauseInterval();
        _semaphoreProvision.Dispose();
        _cts?.Dispose();
    }
}
