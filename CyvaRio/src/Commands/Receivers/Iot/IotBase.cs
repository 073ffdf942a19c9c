using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Formatter;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;

namespace CyvaRio.Commands.Receivers.Iot
{
    public abstract class IotBase
    {
        protected readonly ILogger<IotBase> _logger;
        protected readonly IMqttFactoryWrapper _mqttFactory;
        protected readonly IX509Certificate2 _certificateService;
        protected readonly IIotRepository _repository;
        protected readonly IApplicationStoppingToken _applicationStoppingToken;
        protected readonly IDelayProvider _delayProvider;
        private readonly IIotPortSelector _portSelector;

        // Keep-alive period of the MQTT session.
        protected static readonly TimeSpan KeepAlivePeriod = TimeSpan.FromSeconds(30);
        // MQTT client timeout (MqttClientOptions.Timeout), also the bound of a single network operation.
        protected static readonly TimeSpan NetworkOperationTimeout = TimeSpan.FromSeconds(100);
        // One network operation timeout per endpoint when a connect falls back from one port to the other.
        protected static readonly TimeSpan ConnectWithFallbackBudget = NetworkOperationTimeout * 2;
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PingRetryDelay = TimeSpan.FromSeconds(1);
        // Two ping attempts (PingTimeout each) separated by PingRetryDelay.
        protected static readonly TimeSpan PingProbeBudget = PingTimeout + PingRetryDelay + PingTimeout;
        // Timeout of the single quick ping used after a network change.
        internal static readonly TimeSpan NetworkChangePingTimeout = TimeSpan.FromSeconds(3);
        // Base delay of the reconnect backoff.
        internal static readonly TimeSpan BaseRetryInterval = TimeSpan.FromSeconds(5);
        // Backoff ceiling for the retries that follow the first reconnect attempt.
        internal static readonly TimeSpan MaxRetryInterval = TimeSpan.FromSeconds(60);
        // Backoff ceiling for the first reconnect delay, which is seeded by the flap streak.
        internal static readonly TimeSpan MaxFlapRetryInterval = TimeSpan.FromSeconds(60);

        private readonly string _callerType;

        private const int MaxPortAttemptsPerConnect = 2;

        protected readonly Channel<bool> _disconnectionChannel;

        private CancellationTokenSource _backoffWake;

        protected IMqttClient _mqttClient;
        protected MqttClientOptions _mqttClientOptions;
        private X509Certificate2 _currentCertificate;
        private string _clientId;
        private string _tcpServer;
        private int _configuredTcpPort;

        /// <summary>
        /// Disconnects the IoT service.
        /// </summary>
        public abstract void Disconnect();

        protected abstract Task MqttClient_OnConnectedAsync(MqttClientConnectedEventArgs arg);

        protected abstract Task MqttClient_OnDisconnectedAsync(MqttClientDisconnectedEventArgs arg);

        protected IotBase(
            ILogger<IotBase> logger,
            IMqttFactoryWrapper mqttFactory,
            IX509Certificate2 certificateService,
            IIotRepository repository,
            IApplicationStoppingToken applicationStoppingToken,
            IDelayProvider delayProvider,
            IIotPortSelector portSelector)
        {
            _logger = logger;
            _mqttFactory = mqttFactory;
            _certificateService = certificateService;
            _repository = repository;
            _applicationStoppingToken = applicationStoppingToken;
            _delayProvider = delayProvider;
            _portSelector = portSelector;
            _callerType = GetType().Name;

            // Capacity 1 with DropWrite: further disconnection signals collapse into the one already pending.
            _disconnectionChannel = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropWrite,
            });
        }

        /// <summary>
        /// Consumes disconnection signals from the channel and reconnects. The first attempt waits a
        /// full-jitter backoff seeded by the flap streak (capped at <see cref="MaxFlapRetryInterval"/>);
        /// further attempts back off exponentially up to <see cref="MaxRetryInterval"/> for as long as
        /// <paramref name="shouldRetryConnectAsync"/> returns true. A network change or resume
        /// (<see cref="WakeReconnectBackoff"/>) cuts a running backoff short.
        /// </summary>
        /// <param name="shouldRetryConnectAsync">
        /// Attempts a reconnect and tells whether another attempt is needed; without it no loop is started.
        /// </param>
        /// <param name="getFlapStreak">Provides the current flap streak; defaults to zero.</param>
        protected void StartAutoReconnectLoop(
            Func<Task<bool>> shouldRetryConnectAsync = null,
            Func<int> getFlapStreak = null)
        {
            if (shouldRetryConnectAsync == null)
            {
                return;
            }

            getFlapStreak ??= () => 0;

            try
            {
                var cancellationToken = _applicationStoppingToken.ApplicationStopping;

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // When ReadAsync throws OperationCanceledException at shutdown, the outer
                        // catch ends the loop. Each signal drains one item, and further drops
                        // during the retry loop collapse into the single pending slot.
                        while (await _disconnectionChannel.Reader.ReadAsync(cancellationToken) &&
                               !cancellationToken.IsCancellationRequested)
                        {
                            try
                            {
                                _logger.LogInformation("IoT processing disconnection event from channel ({Caller})", _callerType);

                                var flapStreak = getFlapStreak();
                                var initialDelay = ComputeBackoffWithFullJitter(flapStreak, BaseRetryInterval, MaxFlapRetryInterval);

                                _logger.LogDebug("Delaying first IoT reconnect attempt by {Interval} seconds (flap streak {FlapStreak}, {Caller})", initialDelay.TotalSeconds, flapStreak, _callerType);

                                // Retries continue the exponent from the flap streak, so a link
                                // that keeps flapping starts its retries further up the curve.
                                // With streak 2 the first retry uses exponent 3, which is 40 s
                                // before jitter.
                                var consecutiveFailures = flapStreak;

                                // A false return here means shutdown, so the whole task ends
                                // instead of waiting for the next signal.
                                if (!await WaitForNextAttemptAsync(initialDelay))
                                    return;

                                while (!cancellationToken.IsCancellationRequested &&
                                       await shouldRetryConnectAsync())
                                {
                                    // The pre-increment means the first retry after an attempt
                                    // already uses one exponent step above the seed.
                                    var retryDelay = ComputeBackoffWithFullJitter(++consecutiveFailures, BaseRetryInterval, MaxRetryInterval);

                                    _logger.LogDebug("Retrying IoT connection in {Interval} seconds", retryDelay.TotalSeconds);

                                    // A break (not a return) drops back to reading the channel. A
                                    // shutdown there throws and is caught below.
                                    if (!await WaitForNextAttemptAsync(retryDelay))
                                        break;
                                }

                                // Returns false only on shutdown. When a network change or resume cut the
                                // backoff short, the failure count restarts from the flap streak and the
                                // next attempt follows after a short jittered pause.
                                async Task<bool> WaitForNextAttemptAsync(TimeSpan delay)
                                {
                                    var wokenByEvent = await WaitBackoffAsync(delay, cancellationToken);

                                    if (cancellationToken.IsCancellationRequested)
                                        return false;

                                    if (wokenByEvent)
                                    {
                                        _logger.LogInformation("IoT reconnect backoff interrupted by a network change or resume - retrying now ({Caller})", _callerType);

                                        consecutiveFailures = getFlapStreak();

                                        // Base equals max and the exponent is zero, so this pause
                                        // is uniform in [0, 5 s). It spreads out clients that all
                                        // wake on the same network event.
                                        await _delayProvider.Delay(ComputeBackoffWithFullJitter(0, BaseRetryInterval, BaseRetryInterval), cancellationToken);

                                        // Delay is handed the app-stopping token, and a cancelled
                                        // token there may throw rather than return. The flag check
                                        // covers a provider that returns normally.
                                        if (cancellationToken.IsCancellationRequested)
                                            return false;
                                    }

                                    return true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in one cycle is logged and the loop waits for the
                                // next disconnection signal, so one bad attempt never kills the
                                // reconnect loop.
                                _logger.LogError(ex, "IoT auto-reconnect attempt failed, loop continues ({Caller})", _callerType);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("IoT auto-reconnect loop stopping ({Caller})", _callerType);
                    }
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting IoT auto-reconnect loop ({Caller})", _callerType);
            }
        }

        // Full jitter: base delay *2^n capped at max, then a uniform random pick in [0, that).
        private static TimeSpan ComputeBackoffWithFullJitter(int consecutiveFailures, TimeSpan baseDelay, TimeSpan maxDelay)
        {
            // Capping the exponent at 32 keeps Math.Pow finite and the TimeSpan multiply from
            // overflowing for a very large failure or flap count.
            var exponent = Math.Min(consecutiveFailures, 32);
            var exponential = baseDelay * Math.Pow(2, exponent);
            var capped = exponential > maxDelay ? maxDelay : exponential;

            // NextDouble is in [0, 1), so the delay can be zero and never reaches the cap. With
            // base 5 s and two failures the cap is 20 s, so the pick falls in [0, 20 s).
            return capped * Random.Shared.NextDouble();
        }

        // Waits out one backoff delay, which WakeReconnectBackoff can cut short. Returns true only
        // when the wait was ended by such a wake rather than by shutdown.
        private async Task<bool> WaitBackoffAsync(TimeSpan delay, CancellationToken appStopping)
        {
            using var wake = new CancellationTokenSource();
            // Publishing the source lets WakeReconnectBackoff cancel this wait from another
            // thread. Only one backoff runs at a time because the channel has a single reader.
            Interlocked.Exchange(ref _backoffWake, wake);

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(appStopping, wake.Token);

            var wokenByEvent = false;

            try
            {
                await _delayProvider.Delay(delay, linked.Token);
                // If both wake and shutdown fired, shutdown wins and this stays false. A delay that
                // throws on shutdown leaves the exception to the caller, after the finally clears
                // the field; one that throws on a wake counts as woken.
                wokenByEvent = wake.IsCancellationRequested && !appStopping.IsCancellationRequested;
            }
            catch (OperationCanceledException) when (wake.IsCancellationRequested && !appStopping.IsCancellationRequested)
            {
                wokenByEvent = true;
            }
            finally
            {
                // Clears the field only if it still holds this wait's source, so a newer wait's
                // source is never erased. This runs before the using disposes wake.
                Interlocked.CompareExchange(ref _backoffWake, null, wake);
            }

            return wokenByEvent;
        }

        // Ends a running reconnect backoff early, e.g. after a network change or resume.
        protected void WakeReconnectBackoff()
        {
            // Null means no backoff is running, and then a wake has no effect; it is not queued
            // for the next wait.
            var wake = Volatile.Read(ref _backoffWake);

            if (wake == null)
                return;

            try
            {
                wake.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Backoff finished between the read and the cancel.
            }
        }

        /// <summary>
        /// Creates a token source for a single network operation: cancelled on application stop, by
        /// <paramref name="additionalToken"/>, or after <see cref="NetworkOperationTimeout"/>.
        /// </summary>
        protected CancellationTokenSource CreateNetworkOperationCts(CancellationToken additionalToken = default)
        {
            // The caller owns and must dispose the returned source, since CancelAfter holds a
            // timer.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_applicationStoppingToken.ApplicationStopping, additionalToken);
            cts.CancelAfter(NetworkOperationTimeout);
            return cts;
        }

        /// <summary>
        /// Checks whether the broker still responds to an MQTT ping on the current connection, with a
        /// second attempt after <see cref="PingRetryDelay"/> if the first one fails.
        /// </summary>
        protected async Task<bool> RespondsToPingAsync()
        {
            if (await TrySinglePingAsync(PingTimeout))
                return true;

            // This delay also takes the stopping token. The check that follows handles a provider
            // that returns instead of throwing.
            await _delayProvider.Delay(PingRetryDelay, _applicationStoppingToken.ApplicationStopping);

            if (_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
                return false;

            return await TrySinglePingAsync(PingTimeout);
        }

        /// <summary>
        /// A single ping attempt bounded by <see cref="NetworkChangePingTimeout"/> rather than
        /// <see cref="PingTimeout"/> — faster than <see cref="RespondsToPingAsync"/>, which uses two
        /// attempts and a retry delay.
        /// </summary>
        protected Task<bool> RespondsToQuickPingAsync()
        {
            return TrySinglePingAsync(NetworkChangePingTimeout);
        }

        private async Task<bool> TrySinglePingAsync(TimeSpan timeout)
        {
            // Copied into a local so that a concurrent DisposeMqttClient setting the field to null
            // cannot swap the client mid-ping.
            var client = _mqttClient;

            if (client == null)
                return false;

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_applicationStoppingToken.ApplicationStopping);
                cts.CancelAfter(timeout);

                await client.PingAsync(cts.Token);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure counts as no response, including timeout, shutdown and a disposed
                // client, so callers only see true or false.
                _logger.LogDebug(ex, "IoT liveness ping failed ({Caller})", _callerType);
                return false;
            }
        }

        /// <summary>
        /// Signals a disconnection.
        /// </summary>
        /// <returns>The <see cref="Task"/>.</returns>
        protected async Task SignalDisconnection()
        {
            // With DropWrite on a full bounded channel, WriteAsync completes at once and discards
            // the item. Callers never block, and repeated signals merge.
            await _disconnectionChannel.Writer.WriteAsync(true);
        }

        /// <summary>
        /// Ensures an MQTT client exists on the given transport and tears down any prior one first.
        /// </summary>
        /// <param name="clientId">The id of the IoT client.</param>
        /// <param name="iotSettings">The IoT settings used to build the client.</param>
        /// <param name="certificate">The certificate for the TLS connection.</param>
        protected void ConfigureMqttClient(string clientId, IIotSettings iotSettings, X509Certificate2 certificate)
        {
            // This also disposes the previous certificate. The caller must pass a certificate that
            // is different from the one currently stored, or it gets disposed before use.
            DisposeMqttClient();

            _mqttClient = _mqttFactory.CreateMqttClient();
            _clientId = clientId;
            _tcpServer = iotSettings.TcpServer;
            _configuredTcpPort = iotSettings.TcpServerPort;
            _currentCertificate = certificate;
            // Settings values are cached so that options can be rebuilt later for another server
            // or port without the settings object.
            BuildMqttClientOptions(clientId, certificate, iotSettings.TcpServer, iotSettings.TcpServerPort);

            RegisterIotConnectionEvents();

            _logger.LogDebug("IoT MQTT client configured ({Caller})", _callerType);
        }

        /// <summary>
        /// Connects the configured client on each port the selector offers, at most
        /// <see cref="MaxPortAttemptsPerConnect"/> of them and within <see cref="ConnectWithFallbackBudget"/>
        /// in all, rebuilding the options for each port. The first port that connects is remembered as
        /// reachable. When every port fails, an <see cref="AggregateException"/> holds each port's failure;
        /// when the client is torn down while it connects, there is no result (null).
        /// </summary>
        protected async Task<MqttClientConnectResult> ConnectWithPortFallbackAsync()
        {
            var ports = _portSelector.GetPortsToTry(_configuredTcpPort).Take(MaxPortAttemptsPerConnect).ToList();
            var failures = new List<Exception>();

            using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(_applicationStoppingToken.ApplicationStopping);
            budgetCts.CancelAfter(ConnectWithFallbackBudget);

            foreach (var port in ports)
            {
                BuildMqttClientOptions(_clientId, _currentCertificate, _tcpServer, port);
                var client = _mqttClient;

                try
                {
                    using var cts = CreateNetworkOperationCts(budgetCts.Token);
                    var result = await client.ConnectAsync(_mqttClientOptions, cts.Token);
                    _portSelector.RecordReachablePort(port);
                    _logger.LogInformation("IoT connected to {Server} on port {Port} ({Caller})", _tcpServer, port, _callerType);
                    return result;
                }
                catch (Exception ex) when (!_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
                {
                    // The connected handlers may finish their work and tear the client down before
                    // the connect returns; then there is nothing left to connect and no result.
                    if (!ReferenceEquals(client, _mqttClient))
                    {
                        _logger.LogDebug(ex, "IoT client was torn down while connecting ({Caller})", _callerType);
                        return null;
                    }

                    _logger.LogDebug(ex, "IoT connect to {Server} on port {Port} failed ({Caller})", _tcpServer, port, _callerType);
                    failures.Add(ex);

                    if (budgetCts.IsCancellationRequested)
                        break;
                }
            }

            throw new AggregateException($"IoT connect to {_tcpServer} failed on ports {string.Join(", ", ports)}", failures);
        }

        /// <summary>
        /// Builds <see cref="MqttClientOptions"/> (client id, mutual TLS with server-certificate validation,
        /// keep-alive, timeout, MQTT 5) for the given server and port.
        /// </summary>
        protected void BuildMqttClientOptions(string clientId, X509Certificate2 certificate, string tcpServer, int tcpPort)
        {
            _mqttClientOptions = new MqttClientOptionsBuilder()
                .WithClientId(clientId)
                .WithTcpServer(tcpServer, tcpPort)
                .WithTlsOptions(options =>
                {
                    options.WithClientCertificates(new[] { certificate })
                        .WithCertificateValidationHandler(ValidateServerCertificate);

                    // On port 443 the MQTT protocol is negotiated through ALPN.
                    if (tcpPort == Constants.TlsAlpnServerPort)
                        options.WithApplicationProtocols(
                            new List<System.Net.Security.SslApplicationProtocol>
                            {
                                new System.Net.Security.SslApplicationProtocol(Constants.AwsIotMqttAlpnProtocol),
                            });
                })
                .WithKeepAlivePeriod(KeepAlivePeriod)
                .WithTimeout(NetworkOperationTimeout)
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .Build();
        }

        /// <summary>
        /// Validates the server certificate and logs the SSL policy errors plus any chain status
        /// when validation fails.
        /// </summary>
        private bool ValidateServerCertificate(MqttClientCertificateValidationEventArgs args)
        {
            // Any policy error, including a name mismatch or an untrusted chain, rejects the
            // server.
            var isValid = args.SslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

            if (!isValid)
            {
                // Logging must never change the validation result, so any failure while formatting
                // is swallowed here.
                try
                {
                    var chainStatus = args.Chain?.ChainStatus ?? Array.Empty<X509ChainStatus>();
                    var chainStatusInfo = string.Join("; ", chainStatus.Select(status => $"{status.Status}:{status.StatusInformation?.Trim()}"));

                    _logger.LogWarning(
                        "IoT server certificate validation failed ({Caller}). Subject: {Subject}, Issuer: {Issuer}, SslPolicyErrors: {SslPolicyErrors}, ChainStatus: {ChainStatus}",
                        _callerType,
                        args.Certificate?.Subject,
                        args.Certificate?.Issuer,
                        args.SslPolicyErrors,
                        chainStatusInfo);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed logging IoT server certificate validation failure ({Caller})", _callerType);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Registers the connected and disconnected event handlers on the MQTT client.
        /// </summary>
        protected void RegisterIotConnectionEvents()
        {
            // Removing first keeps each handler registered exactly once.
            _mqttClient.ConnectedAsync -= MqttClient_OnConnectedAsync;
            _mqttClient.ConnectedAsync += MqttClient_OnConnectedAsync;
            _mqttClient.DisconnectedAsync -= MqttClient_OnDisconnectedAsync;
            _mqttClient.DisconnectedAsync += MqttClient_OnDisconnectedAsync;
        }

        /// <summary>
        /// Disposes the MQTT client and its connection-event subscriptions.
        /// </summary>
        protected void DisposeMqttClient()
        {
            try
            {
                if (_mqttClient != null)
                {
                    _logger.LogDebug("Disposing IoT MQTT client ({Caller})", _callerType);

                    // Handlers are detached before Dispose so that a disconnect raised during
                    // teardown does not reach the derived class or signal a reconnect.
                    _mqttClient.ConnectedAsync -= MqttClient_OnConnectedAsync;
                    _mqttClient.DisconnectedAsync -= MqttClient_OnDisconnectedAsync;
                    _mqttClient.Dispose();
                    _mqttClient = null;

                    _logger.LogDebug("IoT MQTT client disposed ({Caller})", _callerType);
                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogWarning(ex, "IoT MQTT client already disposed ({Caller})", _callerType);
            }
            catch (Exception)
            {
                // Note: ignoring
            }
            finally
            {
                // The finally ensures the certificate is released even when disposing the client
                // throws.
                TryDisposeCurrentCertificate();
            }
        }

        /// <summary>
        /// Disposes the client certificate so the reconnect loop does not leak one per attempt.
        /// </summary>
        private void TryDisposeCurrentCertificate()
        {
            try
            {
                if (_currentCertificate != null)
                {
                    _logger.LogDebug("Disposing current IoT certificate ({Caller})", _callerType);
                    _currentCertificate.Dispose();
                    _currentCertificate = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed disposing current IoT certificate ({Caller})", _callerType);
            }
        }
    }
}
