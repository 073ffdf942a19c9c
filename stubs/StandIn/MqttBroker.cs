// Part of the stand-in servers (see Program.cs): the IoT MQTT broker on 8883, TLS under the stand-in's
// certificate, without asking for a client certificate. It answers AWS IoT fleet provisioning the
// way the agent's IotProvision expects, carries the commands/... topics, and lets the operator
// publish a command (signed like the queued ones), restart the broker, have provisioning rejected
// (setting "iotProvisioning": "reject") and have the restarted broker show a certificate no CA
// issued (setting "iotBrokerCertificate": "untrusted").
using System.Collections.Concurrent;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using MQTTnet;
using MQTTnet.Server;

namespace StandIn;

internal sealed class MqttBroker
{
    private const string CreateCertificateTopic = "$aws/certificates/create/json";
    private const string ProvisionTopicPrefix = "$aws/provisioning-templates/";

    private readonly State _state;
    private readonly X509Certificate2 _certificate;
    private readonly ConcurrentDictionary<string, bool> _ownershipTokens = new();
    private MqttServer _server;

    public MqttBroker(State state, X509Certificate2 certificate)
    {
        _state = state;
        _certificate = certificate;
    }

    public async Task Start()
    {
        var options = new MqttServerOptionsBuilder()
            .WithoutDefaultEndpoint()
            .WithEncryptedEndpoint()
            .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
            .WithEncryptedEndpointBoundIPV6Address(IPAddress.None)
            .WithEncryptedEndpointPort(8883)
            .WithEncryptionCertificate((string)_state.Settings["iotBrokerCertificate"] == "untrusted" ? Untrusted() : _certificate)
            .WithEncryptionSslProtocol(SslProtocols.Tls12 | SslProtocols.Tls13)
            .Build();
        _server = new MqttServerFactory().CreateMqttServer(options);
        _server.ClientConnectedAsync += e =>
        {
            _state.Record("mqtt-connect", new JsonObject { ["clientId"] = e.ClientId });
            return Task.CompletedTask;
        };
        _server.InterceptingSubscriptionAsync += e =>
        {
            _state.Record("mqtt-subscribe", new JsonObject { ["clientId"] = e.ClientId, ["topic"] = e.TopicFilter.Topic });
            return Task.CompletedTask;
        };
        _server.InterceptingPublishAsync += e =>
        {
            var topic = e.ApplicationMessage.Topic;
            if (topic == CreateCertificateTopic || topic.StartsWith(ProvisionTopicPrefix) && topic.EndsWith("/provision/json"))
            {
                var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                _ = Task.Run(() => AnswerProvisioning(topic, payload));
            }

            return Task.CompletedTask;
        };
        await _server.StartAsync();
    }

    private static X509Certificate2 Untrusted()
    {
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new CertificateRequest("CN=iot-broker.production.example", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public async Task Restart()
    {
        await _server.StopAsync();
        _server.Dispose();
        await Start();
    }

    public Task Publish(string topic, JsonObject payload) =>
        _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload.ToJsonString()).Build()) { SenderClientId = "stand-in" });

    private async Task AnswerProvisioning(string topic, string payload)
    {
        var rejecting = (string)_state.Settings["iotProvisioning"] == "reject";
        _state.Record("iot-provisioning", new JsonObject { ["topic"] = topic, ["rejected"] = rejecting });
        if (topic == CreateCertificateTopic)
        {
            if (rejecting)
            {
                // AWS IoT's rejected responses also carry an errorCode field. Both rejections in
                // this stub send only statusCode and errorMessage.
                await Publish(topic + "/rejected", new JsonObject { ["statusCode"] = 403, ["errorMessage"] = "Provisioning is rejected" });
                return;
            }

            // One GUID serves as both certificateId and ownership token here. AWS IoT returns a
            // certificate ID for the created certificate and a separate ownership token.
            var newToken = Guid.NewGuid().ToString();
            _ownershipTokens[newToken] = true;
            var (certificatePem, privateKeyPem) = Certificates.IssueClientCertificate(_state.Folder, $"agent-{newToken}");
            await Publish(topic + "/accepted", new JsonObject
            {
                ["certificateId"] = newToken,
                ["certificatePem"] = certificatePem,
                ["privateKey"] = privateKeyPem,
                ["certificateOwnershipToken"] = newToken
            });
            return;
        }

        var token = (string)JsonNode.Parse(payload)?["certificateOwnershipToken"];
        if (rejecting || token is null || !_ownershipTokens.TryRemove(token, out _))
        {
            await Publish(topic + "/rejected", new JsonObject { ["statusCode"] = 400, ["errorMessage"] = "Invalid ownership token" });
            return;
        }

        await Publish(topic + "/accepted", new JsonObject
        {
            ["deviceConfiguration"] = new JsonObject { ["agentsApiBaseUrl"] = "https://agent-api.production.example" },
            ["thingName"] = $"agent-{token}"
        });
    }
}
