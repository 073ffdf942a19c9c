using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Pending;
using CyvaRio.Commands.Receivers.Iot.Extensions;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Exceptions;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.Serializers;
using CyvaRio.Infra.Time;
using CyvaRio.Settings;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Protocol;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using MqttApplicationMessage = MQTTnet.MqttApplicationMessage;

namespace CyvaRio.Commands.Receivers.Iot.Connect;

public sealed partial class IotConnect : IotBase, IIotConnect, IAsyncDisposable
{
    private readonly IIotSettingsFactory _settingsFactory;
    private readonly IReceivedCommandsHandler _commandsHandler;
    private readonly IAgentSettings _agentSettings;
    private readonly IJsonifier _jsonifier;
    private readonly IReceiversPendingCommands _receiversPendingCommands;
    private readonly INoCommandsIntervalService _commandInterval;
    private readonly ICertificateRejectionRestartHandler _certificateRejectionRestartHandler;
    private readonly IIotPauseGate _pauseGate;
    private readonly ITimeProvider _timeProvider;
    private string _lastConnectedEnvironment;
    private volatile bool _subscribed;
    private volatile bool _stopRequested;
    private int _consecutiveConnectFailures;

    /// <summary>
    /// Failures after the third log at Debug, except every twentieth, which logs as a Warning.
    /// </summary>
    private const int LoudConnectFailures = 3; // first few count in full
    private const int RepeatedConnectFailureLogInterval = 20; // then one line per cycle

    // EnsureConnectedAsync is on every caller's critical path - the connect handshake
    // spans several awaited network ops, so it needs a turn-taking lock
    // unlike the message-path methods, which sit on the MQTT thread
    private readonly SemaphoreSlim _connectSemaphore;

    // EnsureConnectedAsync waits on the lock for up to this long before giving up -
    // sized to the worst case of one connect attempt, which outlives its own timeout
    // and pause checks while parked on SSL/IO
    private static readonly TimeSpan ConnectAttemptWorstCase =
        ConnectWithFallbackBudget + NetworkOperationTimeout + PingProbeBudget;

    /// <summary>
    /// Added slack so a waiter never gives up while a normal attempt is still able to finish.
    /// </summary>
    private static readonly TimeSpan ConnectSemaphoreTimeout =
        ConnectAttemptWorstCase + TimeSpan.FromSeconds(30);

    // A persistent local-TLS failure means the host can't verify the broker's chain at all - no port or
    // retry fixes it, only an agent restart. A restart is requested at the threshold, then again
    // every retry interval while the failures go on.
    private int _localTlsFailureStreak;
    internal const int LocalTlsFailureRestartThreshold = 10;
    internal const int LocalTlsFailureRetryInterval = 120;
    internal int LocalTlsFailureStreak => _localTlsFailureStreak;

    // Counts connections that dropped young, so a flapping link backs off instead of reconnecting
    // in a hot loop; resets the moment a connection is held - or on disconnect
    private int _flapStreak;
    /// <summary>
    /// Read with Volatile because the disconnect handler and connection checks update the count
    /// from other threads.
    /// </summary>
    internal int FlapStreak => Volatile.Read(ref _flapStreak);

    internal static readonly TimeSpan StabilityThreshold = TimeSpan.FromMinutes(2);

    private long _connectEstablishedAtTicks;
    /// <summary>
    /// Zero is the marker for no established connection; any nonzero value is the UTC ticks when
    /// the connection was made.
    /// </summary>
    internal bool IsConnectionEstablished => Interlocked.Read(ref _connectEstablishedAtTicks) != 0;

    public IotConnect(
        ILogger<IotConnect> logger,
        IIotRepository repository,
        IIotSettingsFactory settingsFactory,
        IAgentSettings agentSettings,
        IReceivedCommandsHandler commandsHandler,
        IJsonifier jsonifier,
        IMqttFactoryWrapper mqttFactory,
        IX509Certificate2 certificateService,
        IReceiversPendingCommands receiversPendingCommands,
        INoCommandsIntervalService commandInterval,
        IApplicationStoppingToken applicationStoppingToken,
        IDelayProvider delayProvider,
        ICertificateRejectionRestartHandler certificateRejectionRestartHandler,
        IIotPortSelector portSelector,
        IIotPauseGate pauseGate,
        ITimeProvider timeProvider)
        : base(logger, mqttFactory, certificateService, repository, applicationStoppingToken, delayProvider, portSelector)
    {
        _settingsFactory = settingsFactory;
        _agentSettings = agentSettings;
        _commandsHandler = commandsHandler;
        _jsonifier = jsonifier;
        _receiversPendingCommands = receiversPendingCommands;
        _commandInterval = commandInterval;
        _certificateRejectionRestartHandler = certificateRejectionRestartHandler;
        _pauseGate = pauseGate;
        _timeProvider = timeProvider;
        _connectSemaphore = new(1, 1);

        // CompareExchange(0, 0) is an atomic read of the flap streak and never changes it.
        StartAutoReconnectLoop(ShouldRetryConnectAsync, () => Interlocked.CompareExchange(ref _flapStreak, 0, 0));
    }

    // The wake trigger carries no context - the loop retries or stands down from this class's own state
    private async Task<bool> ShouldRetryConnectAsync()
    {
        if (_stopRequested)
        {
            _logger.LogInformation("IoT reconnect suppressed - a stop is in effect");
            return false;
        }

        if (!await _pauseGate.ConnectAllowedAsync())
        {
            _logger.LogInformation("IoT reconnect suppressed - the agent is paused");
            return false;
        }

        // True asks the loop to keep retrying; only an outright failure counts, so a success or
        // any other result stops it.
        return await ConnectAsync(ConnectTrigger.Reconnect) == ConnectResult.Failure;
    }

    public Task<ConnectResult> EnsureConnectedAsync()
    {
        return ConnectAsync(ConnectTrigger.Caller);
    }

    private enum ConnectTrigger
    {
        Caller,
        Reconnect
    }

    private void LogConnectFailure(Exception ex)
    {
        // The count never resets here, so after a long outage only every twentieth failure logs
        // loudly.
        var failures = ++_consecutiveConnectFailures;
        var loud = failures <= LoudConnectFailures || failures % RepeatedConnectFailureLogInterval == 0;
        _logger.Log(loud ? LogLevel.Warning : LogLevel.Debug, ex, "IoT connection failed: {Message} (consecutive failure {Failures})", ex.Message, failures);
    }

    // Reusable = same environment, still marked connected, AND actually answers a ping.
    // The MQTT client's IsConnected flag is only updated by its own keep-alive machinery,
    // which a wedged (powered-off-but-TCP-alive) link never trips - so ping on top of it
    // and tear down for a fresh handshake if the server is silent.
    private async Task<bool> CanReuseConnectionAsync(IIotSettings iotSettings)
    {
        if (_lastConnectedEnvironment == null
            || !_lastConnectedEnvironment.Equals(iotSettings.Environment, StringComparison.OrdinalIgnoreCase)
            || !_subscribed
            || _mqttClient?.IsConnected != true)
        {
            return false;
        }

        return await RespondsToPingAsync();
    }

    /// <summary>
    /// Detection relies on the exception message text, so a wording change in the TLS stack would
    /// stop it matching.
    /// </summary>
    private static bool IsCertificateRejection(Exception ex) =>
        ex.Flatten().Any(current =>
            current.Message?.Contains("RemoteCertificateValidationCallback", StringComparison.OrdinalIgnoreCase) == true);

    private async Task TrackLocalTlsFailureAsync(Exception ex)
    {
        if (!IsLocalTlsFailure(ex))
        {
            // Any other kind of failure breaks the streak, so only unbroken runs lead to a
            // restart.
            _localTlsFailureStreak = 0;
            return;
        }

        var streak = ++_localTlsFailureStreak;
        // A restart is requested at streak 10, then at 130, 250 and so on, every 120 failures past
        // the threshold.
        if (streak != LocalTlsFailureRestartThreshold &&
            (streak <= LocalTlsFailureRestartThreshold ||
             (streak - LocalTlsFailureRestartThreshold) % LocalTlsFailureRetryInterval != 0))
        {
            return;
        }

        _logger.LogWarning(
            "IoT TLS handshake failed locally on every port {Streak} times in a row - requesting agent restart",
            streak);
        await _certificateRejectionRestartHandler.HandleCertificateRejectionAsync();
    }

    private static bool IsLocalTlsFailure(Exception ex)
    {
        if (ex is AggregateException aggregate)
        {
            // Every port's attempt must have failed locally; an empty aggregate does not count,
            // since All would be true on no items.
            return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsLocalTlsFailureOnPort);
        }

        return IsLocalTlsFailureOnPort(ex);
    }

    private static bool IsLocalTlsFailureOnPort(Exception ex)
    {
        var chain = ex.Flatten().ToList();
        // Both conditions must hold somewhere in the chain: an AuthenticationException and a type
        // whose name contains AppleCrypto.
        return chain.Any(current => current is AuthenticationException) &&
               chain.Any(current => current.GetType().FullName?.Contains("AppleCrypto", StringComparison.Ordinal) == true);
    }

    private async Task InitializeMqttClient(IIotSettings iotSettings)
    {
        var certificate = _certificateService.LoadCertificate(iotSettings.CertificatePath);
        // Empty when nothing was provisioned, which ConfigureMqttClient receives as is.
        var clientIdFromFile = await _repository.CertificateProvisionedForClientId(iotSettings.DataPath);
        ConfigureMqttClient(clientIdFromFile, iotSettings, certificate);
    }

    protected override async Task MqttClient_OnConnectedAsync(MqttClientConnectedEventArgs arg)
    {
        _logger.LogInformation("Connected to IoT");

        await _receiversPendingCommands.StopPollingAndExecute(ReceiverType.AwsIot);
    }

    protected override async Task MqttClient_OnDisconnectedAsync(MqttClientDisconnectedEventArgs arg)
    {
        // Cleared first so no reuse check trusts the subscription once the link is gone.
        _subscribed = false;

        var level = arg.ClientWasConnected ? LogLevel.Information : LogLevel.Debug;
        _logger.Log(level, "IoT disconnected with reason: {Reason}", arg.Reason.ToString("G"));
        if (arg.Exception != null) _logger.Log(level, "IoT disconnected with exception: {Message}", arg.Exception.Message);

        if (arg.ClientWasConnected)
        {
            // A client that never finished connecting has no age, so it does not affect the flap
            // streak.
            RecordConnectionLoss();
        }

        // Polling resumes before the reconnect signal so no command is missed while offline.
        _receiversPendingCommands.StartPollingIfNeeded(ReceiverType.AwsIot);

        await SignalDisconnection();
    }

    // A connection that held resets the flap streak; one that dropped young counts toward it
    private void RecordConnectionLoss()
    {
        // Exchange clears the timestamp atomically, so a disconnect event and a failed check never
        // both count the same loss.
        var heldAtTicks = Interlocked.Exchange(ref _connectEstablishedAtTicks, 0);
        if (heldAtTicks == 0) return;

        var age = _timeProvider.GetTime() - new DateTime(heldAtTicks, DateTimeKind.Utc);
        // A negative age means the clock moved backwards; it is treated as a held connection and
        // resets the streak.
        if (age >= TimeSpan.Zero && age < StabilityThreshold)
        {
            var streak = Interlocked.Increment(ref _flapStreak);
            _logger.LogInformation("IoT connection held {Age} before dropping - flap streak {Streak} ({Caller})", age, streak, GetType().Name);
        }
        else
        {
            Interlocked.Exchange(ref _flapStreak, 0);
        }
    }

    private async Task SubscribeToCommandsOnConnected(CancellationToken cancellationToken)
    {
        // Unsubscribing first keeps the handler attached exactly once across repeated subscribes
        // on the same client.
        _mqttClient.ApplicationMessageReceivedAsync -= MqttClient_ApplicationMessageReceivedAsync;
        _mqttClient.ApplicationMessageReceivedAsync += MqttClient_ApplicationMessageReceivedAsync;

        // All four topics or none - granting only some would look connected while missing
        // a command channel
        var subscribeOptions = _mqttFactory.MqttFactory.CreateSubscribeOptionsBuilder()
            .WithTopicFilter($"commands/{_agentSettings.AccountId}/{_agentSettings.AgentId}/{Environment.MachineName}", MqttQualityOfServiceLevel.AtLeastOnce)
            .WithTopicFilter($"commands/{_agentSettings.AccountId}/{_agentSettings.AgentId}", MqttQualityOfServiceLevel.AtLeastOnce)
            .WithTopicFilter($"commands/{_agentSettings.AccountId}", MqttQualityOfServiceLevel.AtLeastOnce)
            .WithTopicFilter("commands", MqttQualityOfServiceLevel.AtLeastOnce)
            .Build();

        var subscribeResult = await _mqttClient.SubscribeAsync(subscribeOptions, cancellationToken);
        EnsureAllTopicsGranted(subscribeResult);
    }

    private static void EnsureAllTopicsGranted(MqttClientSubscribeResult subscribeResult)
    {
        // A null result or null item list counts as all granted, since nothing in it is denied.
        var denied = (subscribeResult?.Items ?? Array.Empty<MqttClientSubscribeResultItem>())
            .Where(item => item.ResultCode is not (MqttClientSubscribeResultCode.GrantedQoS0
                                                  or MqttClientSubscribeResultCode.GrantedQoS1
                                                  or MqttClientSubscribeResultCode.GrantedQoS2))
            .ToList();

        if (denied.Count == 0) return;

        throw new InvalidOperationException("IoT subscribe rejected: " +
                                            string.Join(", ", denied.Select(item => $"{item.TopicFilter?.Topic}={item.ResultCode}")));
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(CommandDto))]
    private async Task MqttClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
    {
        var (topic, message) = MqttExtensions.GetTopicAndMessage(arg.ApplicationMessage);

        _logger.LogInformation("Topic: {Topic}, received message: {ReceivedMessage}", topic, message);

        try
        {
            // Polling stops before the command is handled so the same command is not also fetched
            // by polling.
            _receiversPendingCommands.StopPolling();
            var commandDto = _jsonifier.Deserialize<CommandDto>(message);
            _logger.LogInformation("Received command via IoT is: {Command}", commandDto.Command);
            await _commandsHandler.Handle(commandDto);
            _commandInterval.RestartInterval(ReceiverType.AwsIot);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Message: {Message}", message);
        }
    }

    private void TearDownClient()
    {
        _subscribed = false;
        // Clearing the timestamp here stops a later disconnect event from counting this teardown a
        // second time.
        Interlocked.Exchange(ref _connectEstablishedAtTicks, 0);
        DisposeMqttClient();
        _receiversPendingCommands.StartPollingIfNeeded(ReceiverType.AwsIot);
    }

    public override void Disconnect()
    {
        // Set before teardown so the reconnect loop, seeing the flag, stands down instead of
        // reconnecting.
        _stopRequested = true;
        TearDownClient();
        Interlocked.Exchange(ref _flapStreak, 0);
    }

    // A connection younger than this is never torn down from a failed ping - the handshake
    // and subscribe have to finish before a miss means the link is gone.
    //
    // Equal to IotBase.KeepAlivePeriod
    private static readonly TimeSpan MinConnectionAgeBeforeTeardown = KeepAlivePeriod;

    private bool IsTooYoungToJudge()
    {
        var heldAtTicks = Interlocked.Read(ref _connectEstablishedAtTicks);
        // With no established connection there is no age to protect, so the caller goes on to
        // ping.
        if (heldAtTicks == 0) return false;

        var age = _timeProvider.GetTime() - new DateTime(heldAtTicks, DateTimeKind.Utc);
        return age >= TimeSpan.Zero && age < MinConnectionAgeBeforeTeardown;
    }

    public async Task<ConnectionHealth> CheckConnectionAsync(ConnectionCheckReason reason)
    {
        if (_stopRequested) return ConnectionHealth.Idle;

        bool semaphoreAcquired = false;
        try
        {
            // Non-blocking - the check is skipped while a connect holds the lock
            semaphoreAcquired = await _connectSemaphore.WaitAsync(TimeSpan.Zero);
            // Returns Idle rather than waiting, so a check never queues behind a connect.
            if (!semaphoreAcquired) return ConnectionHealth.Idle;
            if (_stopRequested || !_subscribed || _mqttClient?.IsConnected != true)
            {
                // Periodic checks do not hurry the reconnect backoff; a network change or resume cuts
                // the wait short.
                if (!_stopRequested && reason != ConnectionCheckReason.Periodic) WakeReconnectBackoff();
                return ConnectionHealth.Idle;
            }

            if (reason == ConnectionCheckReason.NetworkChanged)
            {
                // A quick ping is enough to tell whether the session survived the network change
                if (await RespondsToQuickPingAsync()) return ConnectionHealth.Healthy;
            }
            else
            {
                // A connection younger than one round trip can't be judged - the subscribe is still landing
                if (IsTooYoungToJudge())
                {
                    _logger.LogDebug("IoT connection check skipped - the connection is younger than {MinAge}", MinConnectionAgeBeforeTeardown);
                    return ConnectionHealth.Healthy;
                }

                if (await RespondsToPingAsync()) return ConnectionHealth.Healthy;
            }

            // Recorded before teardown, since TearDownClient clears the timestamp
            // RecordConnectionLoss needs.
            RecordConnectionLoss();
            TearDownClient();
            await SignalDisconnection();
            return ConnectionHealth.Lost;
        }
        catch (ObjectDisposedException)
        {
            return ConnectionHealth.Idle;
        }
        finally
        {
            // Released only when taken, so a skipped check never frees a lock a connect holds.
            if (semaphoreAcquired) _connectSemaphore.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        _stopRequested = true;
        _subscribed = false;
        DisposeMqttClient();
        // Disposing the semaphore makes later connection checks throw ObjectDisposedException,
        // which they report as Idle.
        _connectSemaphore?.Dispose();
        return ValueTask.CompletedTask;
    }
}
