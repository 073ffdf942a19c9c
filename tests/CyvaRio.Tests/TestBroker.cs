/*
 * Runs an in-process MQTT broker for tests. It listens only on a TLS endpoint on a free loopback
 * port and records each connecting client id and each subscribed topic filter. Every intercepted
 * publish goes to Replies with its topic and UTF-8 payload. The messages Replies returns are
 * injected back into the broker from a background task, so the interceptor returns before its
 * replies go out. Start must run before clients can connect.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using MQTTnet;
using MQTTnet.Server;

namespace CyvaRio.Tests;

/// <summary>
/// A local MQTTnet broker with TLS under a certificate of the test CA for localhost. Replies lets a
/// test answer a published topic with messages of its own.
/// </summary>
internal sealed class TestBroker : IAsyncDisposable
{
    private readonly MqttServer _server;

    public int Port { get; } = FreePort();
    public ConcurrentBag<string> Subscriptions { get; } = [];
    public ConcurrentBag<string> ConnectedClients { get; } = [];
    /// <summary>
    /// By default a publish gets no replies.
    /// </summary>
    public Func<string, string, IEnumerable<(string Topic, string Payload)>> Replies { get; set; } = (_, _) => [];

    public TestBroker(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null)
    {
        var options = new MqttServerOptionsBuilder()
            .WithoutDefaultEndpoint()
            .WithEncryptedEndpoint()
            .WithEncryptedEndpointPort(Port)
            .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
            .WithEncryptionCertificate(certificate ?? TestCertificates.Localhost)
            .WithEncryptionSslProtocol(SslProtocols.Tls12 | SslProtocols.Tls13)
            .Build();
        _server = new MqttServerFactory().CreateMqttServer(options);
        _server.ClientConnectedAsync += e =>
        {
            ConnectedClients.Add(e.ClientId);
            return Task.CompletedTask;
        };
        _server.InterceptingSubscriptionAsync += e =>
        {
            Subscriptions.Add(e.TopicFilter.Topic);
            return Task.CompletedTask;
        };
        _server.InterceptingPublishAsync += e =>
        {
            // Replies runs inside the interceptor and is materialized with ToList, so only the
            // publishing of its results is deferred.
            var replies = Replies(e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload)).ToList();
            _ = Task.Run(async () =>
            {
                foreach (var (topic, payload) in replies)
                    await Publish(topic, payload);
            });
            return Task.CompletedTask;
        };
    }

    public Task Start() => _server.StartAsync();

    public Task Stop() => _server.StopAsync();

    public Task Publish(string topic, string payload) =>
        _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()) { SenderClientId = "broker" });

    /// <summary>
    /// Binding port 0 lets the OS choose an unused loopback port. The listener is disposed on
    /// return, leaving the number for the caller to bind.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await _server.StopAsync();
        _server.Dispose();
    }
}
