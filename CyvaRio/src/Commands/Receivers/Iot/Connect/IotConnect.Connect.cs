/*
 * Serialises IoT connection attempts behind one semaphore, so caller and reconnect triggers never
 * build clients at the same time. On success it records the environment and the connect time,
 * clears the failure counters and starts the command interval. Any exception tears the client down
 * and returns Failure, after the certificate and local TLS checks.
 */
using CyvaRio.Commands.Receivers.Iot.Plumbing;

namespace CyvaRio.Commands.Receivers.Iot.Connect;

public sealed partial class IotConnect
{
    /// <summary>
    /// Reuses a live connection in the same environment, otherwise builds a new client with the
    /// agent certificate, connects with port fallback and subscribes to the command topics. A
    /// caller's connect lifts an earlier stop; a reconnect never does.
    /// </summary>
    private async Task<ConnectResult> ConnectAsync(ConnectTrigger trigger)
    {
        bool semaphoreAcquired;
        try
        {
            // The wait is bounded by ConnectSemaphoreTimeout. A disposed semaphore means the
            // object is shutting down, so the attempt reports Failure instead of throwing.
            semaphoreAcquired = await _connectSemaphore.WaitAsync(ConnectSemaphoreTimeout);
        }
        catch (ObjectDisposedException)
        {
            return ConnectResult.Failure;
        }

        if (!semaphoreAcquired)
        {
            _logger.LogWarning("IoT connect skipped - another connect still holds the lock after {Timeout}", ConnectSemaphoreTimeout);
            return ConnectResult.Failure;
        }

        try
        {
            if (trigger == ConnectTrigger.Caller)
            {
                _stopRequested = false;
            }
            else if (_stopRequested)
            {
                return ConnectResult.Failure;
            }

            var iotSettings = _settingsFactory.GetSettings(_agentSettings.Environment);
            if (await CanReuseConnectionAsync(iotSettings))
            {
                _logger.LogDebug("IoT connection reused ({Trigger})", trigger);
                return ConnectResult.Exist;
            }

            // A connection that no longer answers is counted as lost before it is replaced.
            RecordConnectionLoss();
            // This stays false if any step below throws, and becomes true only after subscribing
            // completes.
            _subscribed = false;

            await InitializeMqttClient(iotSettings);
            await ConnectWithPortFallbackAsync();

            // The using disposes the token source right after subscribing, so it covers only this
            // network call.
            using (var subscribeCts = CreateNetworkOperationCts())
            {
                await SubscribeToCommandsOnConnected(subscribeCts.Token);
            }

            _subscribed = true;
            _lastConnectedEnvironment = iotSettings.Environment;
            // Interlocked keeps the 64-bit tick write atomic for readers on other threads.
            Interlocked.Exchange(ref _connectEstablishedAtTicks, _timeProvider.GetTime().Ticks);
            _consecutiveConnectFailures = 0;
            _localTlsFailureStreak = 0;
            _commandInterval.StartInterval(ReceiverType.AwsIot);

            _logger.LogInformation("IoT connected and subscribed to commands ({Trigger})", trigger);
            return ConnectResult.Connected;
        }
        catch (Exception ex)
        {
            LogConnectFailure(ex);

            if (IsCertificateRejection(ex))
            {
                _logger.LogWarning("IoT server certificate was rejected - requesting agent restart");
                await _certificateRejectionRestartHandler.HandleCertificateRejectionAsync();
            }

            await TrackLocalTlsFailureAsync(ex);
            // The partly built client is discarded, so no half-connected client is left behind.
            TearDownClient();
            return ConnectResult.Failure;
        }
        finally
        {
            // The early stop and reuse returns sit inside this try, so the semaphore is released
            // on every path that acquired it.
            _connectSemaphore.Release();
        }
    }
}
