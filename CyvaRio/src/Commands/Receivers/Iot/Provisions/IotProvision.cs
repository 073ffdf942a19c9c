/*
 * Obtains an agent certificate over MQTT when none is stored for the current client id,
 * authenticating with a bootstrap certificate. EnsureProvisionedAsync connects, and the connect
 * callback subscribes to the reply topics and publishes a certificate-create request. The accepted
 * reply is kept in _certificateData and answered with a provisioning request; the provisioning
 * acceptance turns its PEM and key into PFX bytes saved at CertificatePath. EnsureProvisionedAsync
 * waits a fixed time, then judges success by whether that file exists. Failure handlers record
 * _provisionResultType and call Disconnect, which cancels _finishedProvisioning to cut the wait
 * short.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CyvaRio.Commands.Receivers.Iot.Extensions;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.Os;
using CyvaRio.Infra.Serializers;
using CyvaRio.Settings;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Internal;
using MQTTnet.Protocol;

namespace CyvaRio.Commands.Receivers.Iot.Provisions
{
    public sealed class IotProvision : IotBase, IIotProvision, IAsyncDisposable
    {
        /// <summary>
        /// Upper bound, in minutes, of the wait in EnsureProvisionedAsync for the message exchange
        /// to finish.
        /// </summary>
        private const int ProvisionDelayInMinutes = 1;
        /// <summary>
        /// Appears in the provisioning request topic and both of its reply topics, so all three
        /// stay consistent.
        /// </summary>
        private const string TemplateName = "galromex-agent-provisioning-template";

        private readonly IJsonifier _jsonifier;
        private readonly IAgentSettings _agentSettings;
        private readonly IIotSettingsFactory _iotSettingsFactory;
        private readonly IOsTypeProvider _osTypeProvider;

        /// <summary>
        /// Serves two roles: its keys are the topics subscribed on connect, and lookups by incoming
        /// topic choose the handler, so a topic added here does nothing until the dispatch switch
        /// handles its TopicType.
        /// </summary>
        private static readonly Dictionary<string, TopicType> ProvisioningSubscribeTopics = new()
        {
            { "$aws/certificates/create/json/accepted", TopicType.BootstrapCertificateAccepted },
            { "$aws/certificates/create/json/rejected", TopicType.BootstrapCertificateRejected },
            {
                $"$aws/provisioning-templates/{TemplateName}/provision/json/accepted",
                TopicType.ProvisioningAccepted
            },
            {
                $"$aws/provisioning-templates/{TemplateName}/provision/json/rejected",
                TopicType.ProvisioningRejected
            }
        };

        /// <summary>
        /// Set by the certificate-accepted handler and read later by the provisioning-accepted
        /// handler for the PEM and private key, so that reply must arrive first.
        /// </summary>
        private CertificateData _certificateData;
        /// <summary>
        /// Replaced on each EnsureProvisionedAsync call; Disconnect cancels it to end the wait and
        /// signal that the exchange finished.
        /// </summary>
        private CancellationTokenSource _finishedProvisioning;
        /// <summary>
        /// Outcome recorded by failure handlers; it stays Pending until one of them runs.
        /// </summary>
        private ProvisionResult _provisionResultType;

        public IotProvision(
            ILogger<IotProvision> logger, IIotRepository repository, IJsonifier jsonifier,
            IAgentSettings agentSettings, IIotSettingsFactory iotSettingsFactory,
            IApplicationStoppingToken applicationStoppingToken, IMqttFactoryWrapper mqttFactory,
            IDelayProvider delayProvider, IX509Certificate2 certificateService, IOsTypeProvider osTypeProvider,
            IIotPortSelector portSelector)
            : base(logger, mqttFactory, certificateService, repository, applicationStoppingToken, delayProvider, portSelector)
        {
            _jsonifier = jsonifier;
            _agentSettings = agentSettings;
            _iotSettingsFactory = iotSettingsFactory;
            _osTypeProvider = osTypeProvider;
        }

        /// <summary>
        /// Returns CertificateExists without connecting when a certificate file exists and its
        /// stored client id equals IotClientId; a certificate stored for another client id is
        /// deleted and provisioned again. Any exception thrown here disposes the client and yields
        /// InternalFailure.
        /// </summary>
        public async Task<ProvisionResult> EnsureProvisionedAsync()
        {
            try
            {
                // Reset on every call so a previous run's outcome isn't returned.
                _provisionResultType = ProvisionResult.Pending;
                _finishedProvisioning = new CancellationTokenSource();
                var clientId = _agentSettings.IotClientId;
                var iotSettings = _iotSettingsFactory.GetSettings(_agentSettings.Environment);

                if (_repository.CertificateExists(iotSettings.CertificatePath))
                {
                    if (await _repository.CertificateProvisionedForClientId(iotSettings.DataPath) == clientId)
                    {
                        _logger.LogInformation("IoT core already provisioned");
                        return ProvisionResult.CertificateExists;
                    }

                    _logger.LogInformation("IoT core provisioned for different client id, deleting certificate");
                    _repository.DeleteCertificate(iotSettings.CertificatePath);
                }

                _logger.LogInformation("IoT core provisioning started");

                await InitializeMqttClient(iotSettings);

                // Linked so the wait reacts to either application stop or a finished exchange; the
                // using disposes only the linked source, not _finishedProvisioning.
                using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    _applicationStoppingToken.ApplicationStopping, _finishedProvisioning.Token);

                var connectResult = await ConnectWithPortFallbackAsync();

                // The null-conditional lets a null connect result be logged instead of throwing.
                _logger.LogDebug("IoT Provisioning connect result: {ResultCode}", connectResult?.ResultCode);

                // Waits up to one minute on the linked token, which is cancelled when Disconnect
                // cancels _finishedProvisioning or the application stops.
                await _delayProvider.Delay(TimeSpan.FromMinutes(ProvisionDelayInMinutes), combinedCts.Token);

                // The saved PFX file is the success signal, written by
                // HandleProvisioningAcceptedMessageAsync; the client id is then recorded beside it
                // so the next call returns CertificateExists.
                if (_repository.CertificateExists(iotSettings.CertificatePath))
                {
                    _logger.LogInformation("Provisioning finished successfully");
                    await _repository.CertificateProvisionedForClientId(iotSettings.DataPath, clientId);
                    return ProvisionResult.CertificateCreated;
                }

                // An uncancelled token means no handler ended the exchange in time, so Timeout is
                // recorded; otherwise the handler's result is returned, and a Disconnect with no
                // failure and no saved file leaves Pending.
                if (!_finishedProvisioning.Token.IsCancellationRequested)
                    HandleProvisionFailure(ProvisionResult.Timeout);

                return _provisionResultType;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while provision process: {Message}", ex.Message);
                DisposeMqttClient();
                return ProvisionResult.InternalFailure;
            }
        }

        /// <summary>
        /// Loads the bootstrap certificate bytes from the repository and configures the client with
        /// AgentId as MQTT client id, which differs from the IotClientId stored after success.
        /// </summary>
        private async Task InitializeMqttClient(IIotSettings iotSettings)
        {
            var bootstrapCertificate = await _repository.GetBootstrapCertificate(iotSettings.BootstrapCertificateManifestPath);
            var x509Certificate = _certificateService.LoadCertificate(bootstrapCertificate);
            var clientId = _agentSettings.AgentId.ToString();
            ConfigureMqttClient(clientId, iotSettings, x509Certificate);
        }

        protected override async Task MqttClient_OnConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            _logger.LogInformation("Successfully connected to IoT - requesting agent certificate");

            // Removing before adding keeps a single registration of the handler when this callback
            // runs again after a reconnect.
            _mqttClient.ApplicationMessageReceivedAsync -= MqttClient_ProvisioningMessageReceivedAsync;
            _mqttClient.ApplicationMessageReceivedAsync += MqttClient_ProvisioningMessageReceivedAsync;

            var subscribeOptionsBuilder = _mqttFactory.MqttFactory
                .CreateSubscribeOptionsBuilder();

            // All reply topics are subscribed with at-least-once delivery before the request is
            // published, so no reply comes back on a topic not yet subscribed.
            foreach (var subscription in ProvisioningSubscribeTopics)
            {
                subscribeOptionsBuilder.WithTopicFilter(subscription.Key, MqttQualityOfServiceLevel.AtLeastOnce);
            }

            // Each network call gets its own token source from the base class, disposed right
            // after the call.
            using (var subscribeCts = CreateNetworkOperationCts())
            {
                await _mqttClient.SubscribeAsync(subscribeOptionsBuilder.Build(), subscribeCts.Token);
            }

            // An empty JSON object requests a new certificate; the answer arrives on the create
            // accepted or rejected topic.
            var publishMessage = new MqttApplicationMessageBuilder()
                .WithTopic("$aws/certificates/create/json")
                .WithContentType("application/json")
                .WithPayload("{}")
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();

            using (var publishCts = CreateNetworkOperationCts())
            {
                await _mqttClient.PublishAsync(publishMessage, publishCts.Token);
            }
        }

        /// <summary>
        /// Only logs; it neither sets a result nor ends the wait, so a drop mid-exchange ends as
        /// Timeout unless a handler already reported.
        /// </summary>
        protected override Task MqttClient_OnDisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            _logger.LogInformation("IoT provisioning disconnected with reason: {Reason}",
                arg.Reason.ToString("G"));

            if (arg.Exception != null)
                _logger.LogInformation("IoT provisioning disconnected with exception: {Message}",
                    arg.Exception.Message);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispatches replies by topic; an exception in any handler, such as a failed publish or
        /// save, is recorded as ConnectionFailed and disconnects.
        /// </summary>
        private async Task MqttClient_ProvisioningMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            try
            {
                var (topic, message) = arg.ApplicationMessage.GetTopicAndMessage();

                // Messages on topics outside the map are logged and ignored.
                if (!ProvisioningSubscribeTopics.TryGetValue(topic, out var topicType))
                {
                    _logger.LogInformation("Topic {Topic}, message: {Message}", topic, message);
                    return;
                }

                switch (topicType)
                {
                    case TopicType.BootstrapCertificateAccepted:
                        await HandleBootstrapCertificateAcceptedMessageAsync(message);
                        break;
                    case TopicType.BootstrapCertificateRejected:
                        HandleBootstrapCertificateRejectedMessage();
                        break;
                    case TopicType.ProvisioningAccepted:
                        await HandleProvisioningAcceptedMessageAsync(message);
                        break;
                    case TopicType.ProvisioningRejected:
                        HandleProvisioningRejectedMessage();
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling provisioning message from topic: {Topic}, exiting",
                    arg.ApplicationMessage.Topic);
                HandleProvisionFailure(ProvisionResult.ConnectionFailed);
            }
        }

        /// <summary>
        /// Ends the exchange with Rejected when the provisioning template refuses the request.
        /// </summary>
        private void HandleProvisioningRejectedMessage()
        {
            _logger.LogError("Provisioning rejected, exiting");
            HandleProvisionFailure(ProvisionResult.Rejected);
        }

        /// <summary>
        /// Ends the exchange with CertificateRejected when certificate creation is refused.
        /// </summary>
        private void HandleBootstrapCertificateRejectedMessage()
        {
            _logger.LogInformation("Certificate rejected, exiting");
            HandleProvisionFailure(ProvisionResult.CertificateRejected);
        }

        /// <summary>
        /// Stores the parsed certificate reply and answers with a provisioning request carrying its
        /// ownership token and agent details. The DynamicDependency attributes keep the serialized
        /// types' members when the app is trimmed.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(CertificateData))]
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(ProvisioningRequest))]
        private async Task HandleBootstrapCertificateAcceptedMessageAsync(string message)
        {
            _logger.LogInformation("Certificate accepted");
            _certificateData = _jsonifier.Deserialize<CertificateData>(message);

            // A reply that parses to null stops here without recording a failure, so
            // EnsureProvisionedAsync later reports Timeout.
            if (_certificateData == null)
            {
                _logger.LogInformation("Failed to parse certificate data");
                return;
            }

            _logger.LogInformation("Certificate successfully parsed, certificateId {CertificateId}",
                _certificateData.CertificateId);

            _logger.LogInformation(
                "Sending provisioning data accountId:{AccountId}, agentId:{AgentId}, MachineName:{MachineName}",
                _agentSettings.AccountId, _agentSettings.AgentId.ToString(),
                Environment.MachineName);

            var publishMessage = new MqttApplicationMessageBuilder()
                .WithTopic($"$aws/provisioning-templates/{TemplateName}/provision/json")
                .WithContentType("application/json")
                .WithPayload(_jsonifier.Serialize(new ProvisioningRequest
                {
                    CertificateOwnershipToken = _certificateData.CertificateOwnershipToken,
                    Parameters = new ProvisioningRequest.AdditionalParameters
                    {
                        AccountId = _agentSettings.AccountId,
                        AccountAgentInstallationId = _agentSettings.AccountAgentInstallationId,
                        AgentId = _agentSettings.AgentId.ToString(),
                        MachineName = Environment.MachineName,
                        OperatingSystem = _osTypeProvider.OsType.ToString("G"),
                        AgentVersion = _agentSettings.Version.ToString()
                    }
                }))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();

            using var cts = CreateNetworkOperationCts();
            await _mqttClient.PublishAsync(publishMessage, cts.Token);
        }

        /// <summary>
        /// Saves the issued certificate as PFX bytes and ends the exchange.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(ProvisioningResponse))]
        private async Task HandleProvisioningAcceptedMessageAsync(string message)
        {
            _logger.LogInformation("Provisioning accepted");
            var response = _jsonifier.Deserialize<ProvisioningResponse>(message);

            if (response == null)
            {
                _logger.LogInformation("Failed to parse provisioning response");
                return;
            }

            // A reply without DeviceConfiguration throws here, and the dispatcher records
            // ConnectionFailed.
            _logger.LogInformation("Provisioning configurations: AgentsApiBaseUrl - {AgentsApiBaseUrl}",
                response.DeviceConfiguration.AgentsApiBaseUrl);

            // Relies on _certificateData from the earlier reply; if that field is null, the
            // exception is caught by the dispatcher and recorded as ConnectionFailed.
            var loadedCert = _certificateService.CreateFromPem(
                _certificateData.CertificatePem.AsSpan(), _certificateData.PrivateKey.AsSpan());
            var exportedCert = _certificateService.ExportBytes(loadedCert, X509ContentType.Pfx);

            // Looked up again by environment, so the path matches the CertificatePath that
            // EnsureProvisionedAsync checks.
            var iotSettings = _iotSettingsFactory.GetSettings(_agentSettings.Environment);
            await _repository.SaveCertificate(iotSettings.CertificatePath, exportedCert);
            _logger.LogInformation("Agent certificate saved");

            // Cancels _finishedProvisioning, so EnsureProvisionedAsync stops waiting and finds the
            // saved file.
            Disconnect();
        }

        /// <summary>
        /// Disposes the client, then cancels the wait; the null-conditional covers a call before
        /// any provisioning run, and an ObjectDisposedException, as after DisposeAsync, is only
        /// logged.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                DisposeMqttClient();
                _finishedProvisioning?.Cancel();
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogWarning(ex, "MQTT client or cancellation token already disposed");
            }
        }

        /// <summary>
        /// Records the result before disconnecting, so EnsureProvisionedAsync returns this value
        /// rather than Timeout once the wait is cancelled.
        /// </summary>
        private void HandleProvisionFailure(ProvisionResult resultType)
        {
            _logger.LogError("Provisioning finished with failure: {Result}", resultType);
            _provisionResultType = resultType;
            Disconnect();
        }

        /// <summary>
        /// Does only synchronous cleanup; afterwards a Disconnect call hits the disposed token
        /// source and just logs a warning.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            DisposeMqttClient();
            _finishedProvisioning?.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// JSON body of the provisioning request: the ownership token from the certificate reply plus
    /// agent details passed as template parameters.
    /// </summary>
    internal class ProvisioningRequest
    {
        public string CertificateOwnershipToken { get; set; }
        public AdditionalParameters Parameters { get; set; }

        public class AdditionalParameters
        {
            public string AccountId { get; set; }
            public string AccountAgentInstallationId { get; set; }
            public string AgentId { get; set; }
            public string MachineName { get; set; }
            public string OperatingSystem { get; set; }
            public string AgentVersion { get; set; }
        }
    }

    /// <summary>
    /// JSON shape of the provisioning acceptance; only AgentsApiBaseUrl is read, and only for
    /// logging.
    /// </summary>
    internal class ProvisioningResponse
    {
        public Configuration DeviceConfiguration { get; set; }
        public string ThingName { get; set; }

        public class Configuration
        {
            public string AgentsApiBaseUrl { get; set; }
        }
    }
}
