/*
 * Tests the IoT receiver against a local TestBroker. It covers connecting with port fallback and
 * topic subscriptions, certificate provisioning, the connection watchdog, a receiver pause, and
 * the reaction to an untrusted broker certificate. Before each test, InitializeAsync starts the
 * broker and writes agent settings. The agent's IoT settings are replaced by LocalIotSettings
 * pointing at localhost, and FallbackPorts decides which ports are tried. TestRelay sits between
 * agent and broker when a test needs a link that stops carrying bytes while staying open.
 */
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Receivers;
using CyvaRio.Commands.Receivers.Iot;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Commands.Receivers.Iot.Provisions;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CyvaRio.Tests;

public class IotTests : IAsyncLifetime
{
    /// <summary>
    /// The provisioning topic that the broker's reply rules match for requests and build the
    /// accepted reply from.
    /// </summary>
    private const string ProvisionTopic = "$aws/provisioning-templates/galromex-agent-provisioning-template/provision/json";

    private readonly TestBroker _broker = new();
    private readonly FakeAgentApi _agentApi = new();
    private readonly FallbackPorts _ports;
    private readonly TestAgent _agent;
    private readonly Guid _agentId = Guid.NewGuid();

    public IotTests()
    {
        // The configured port is closed, so every connect falls back to the broker's port.
        _ports = new FallbackPorts(TestBroker.FreePort(), _broker.Port);
        // Replaces the registered IIotSettings with local ones and registers the fake port
        // selector and API, so connects reach the test broker and API calls are recorded.
        _agent = new TestAgent(isCli: false, configure: services =>
        {
            services.RemoveAll<IIotSettings>();
            services.AddSingleton<IIotSettings>(sp => new LocalIotSettings(sp.GetRequiredService<IIotPathResolver>(), _ports.ConfiguredPort));
            services.AddSingleton<IIotPortSelector>(_ports);
            services.AddSingleton<CyvaRio.Apis.IAgentApi>(_agentApi);
        });
    }

    /// <summary>
    /// Runs before each test: the broker is listening before anything connects, and the settings
    /// carry this test's agent id.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _broker.Start();
        await TestPackages.WriteSettings(_agent, _agentId);
    }

    /// <summary>
    /// Stops the broker before disposing the agent.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _broker.DisposeAsync();
        _agent.Dispose();
    }

    /// <summary>
    /// Resolved again on each use, for the Production environment.
    /// </summary>
    private IIotSettings Settings => _agent.Get<IIotSettingsFactory>().GetSettings("Production");

    // An agent certificate provisioned earlier for the agent's client id.
    private async Task<string> SaveAgentCertificate()
    {
        var clientId = _agent.Get<IAgentSettings>().IotClientId;
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.CertificatePath)!);
        await File.WriteAllBytesAsync(Settings.CertificatePath, TestCertificates.SelfSignedPfx("agent"));
        // Records in the IoT repository that the certificate at CertificatePath belongs to this
        // client id.
        await _agent.Get<IIotRepository>().CertificateProvisionedForClientId(Settings.DataPath, clientId);
        return clientId;
    }

    [Fact]
    public async Task Connect_FallsBackToTheReachablePort_SubscribesToTheCommandTopics_AndReusesTheConnection()
    {
        var clientId = await SaveAgentCertificate();
        var iotConnect = _agent.Get<IIotConnect>();

        // The first call opens a connection; the second finds it open and reports Exist instead of
        // reconnecting.
        Assert.Equal(ConnectResult.Connected, await iotConnect.EnsureConnectedAsync());
        Assert.Equal(ConnectResult.Exist, await iotConnect.EnsureConnectedAsync());

        // The configured port is closed, so the port recorded as reachable is the broker's.
        Assert.Equal(_broker.Port, _ports.Reachable);
        Assert.Contains(clientId, _broker.ConnectedClients);
        // Four command topics, from the most specific to the broadest. Distinct and ordering by
        // length make the check independent of how often, and in what order, the agent subscribed.
        Assert.Equal(
            [$"commands/001234567890123456/{_agentId}/{Environment.MachineName}", $"commands/001234567890123456/{_agentId}", "commands/001234567890123456", "commands"],
            _broker.Subscriptions.Distinct().OrderByDescending(topic => topic.Length));
        iotConnect.Disconnect();
    }

    [Fact]
    public async Task Pause_ThatRefusesAStartWhileItRuns_StillReconnectsWhenItIsOver()
    {
        await TestPackages.WriteSettings(_agent, _agentId, status: AgentStatus.Active);
        var clientId = await SaveAgentCertificate();
        // The one IotReceiver among the registered command receivers.
        var receiver = _agent.Services.GetServices<ICommandsReceiver>().OfType<IotReceiver>().Single();

        // Pauses the receiver for three seconds. The no-commands event arrives during the pause,
        // and right after it the broker shows no client, so the start was refused.
        await receiver.DisconnectAsync(TimeSpan.FromSeconds(3));
        await receiver.Handle(new NoCommandsIntervalElapsedEvent(ReceiverType.AwsIot));

        Assert.DoesNotContain(clientId, _broker.ConnectedClients);
        // Gives the receiver up to 20 seconds to reconnect once the pause is over.
        Assert.True(await Eventually.True(() => _broker.ConnectedClients.Contains(clientId), 20));
    }

    [Fact]
    public async Task Provision_RequestsACertificate_ProvisionsIt_AndSavesItForTheClientId()
    {
        using var issued = TestCertificates.Issue("agent");
        // A create request gets an accepted reply with the issued certificate, its private key and
        // an ownership token. A provision request is accepted only if its payload contains that
        // token, so the agent must carry the token from the first reply into the second request.
        // Any other topic gets no reply.
        _broker.Replies = (topic, payload) => topic switch
        {
            "$aws/certificates/create/json" => [("$aws/certificates/create/json/accepted", JsonSerializer.Serialize(new
            {
                certificateId = "certificate-1",
                certificatePem = issued.ExportCertificatePem(),
                privateKey = issued.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem(),
                certificateOwnershipToken = "ownership-1"
            }))],
            ProvisionTopic when payload.Contains("ownership-1") =>
                [(ProvisionTopic + "/accepted", """{"deviceConfiguration":{"agentsApiBaseUrl":"https://agent-api"},"thingName":"thing-1"}""")],
            _ => []
        };

        var result = await _agent.Get<IIotProvision>().EnsureProvisionedAsync();

        Assert.Equal(ProvisionResult.CertificateCreated, result);
        // While provisioning, the agent connects with its agent id as client id.
        Assert.Contains(_agentId.ToString(), _broker.ConnectedClients);
        // Saved as PKCS#12, readable without a password, with the private key and the issued
        // certificate's thumbprint.
        using var saved = X509CertificateLoader.LoadPkcs12FromFile(Settings.CertificatePath, null);
        Assert.Equal(issued.Thumbprint, saved.Thumbprint);
        Assert.True(saved.HasPrivateKey);
        // The client id recorded for the provisioned certificate must be the agent's IoT client
        // id.
        Assert.Equal(_agent.Get<IAgentSettings>().IotClientId,
            await _agent.Get<IIotRepository>().CertificateProvisionedForClientId(Settings.DataPath));
    }

    [Fact]
    public async Task Provision_Rejected_SavesNoCertificate_AndIsRetriedAfterTheRejectionInterval()
    {
        // Every create request is rejected with status 403, so provisioning never gets to the
        // provision topic.
        _broker.Replies = (topic, _) => topic == "$aws/certificates/create/json"
            ? [("$aws/certificates/create/json/rejected", """{"statusCode":403}""")]
            : [];

        var result = await _agent.Get<IIotProvision>().EnsureProvisionedAsync();

        Assert.Equal(ProvisionResult.CertificateRejected, result);
        Assert.False(File.Exists(Settings.CertificatePath));
        // After a rejection, the next provisioning attempt waits two minutes.
        Assert.Equal(TimeSpan.FromMinutes(2), _agent.Get<IProvisionIntervalResolve>().ResolveInterval(result));
    }

    [Fact]
    public async Task Watchdog_FindsAConnectionThatNoLongerAnswers_LostAndGoesBackToPolling()
    {
        // The agent reaches the broker through a relay that can stop passing bytes on, as a wedged
        // link does, without closing the connection.
        using var relay = new TestRelay(_broker.Port);
        // The configured port is closed, so the second port tried, now the relay's, carries the
        // connection.
        _ports.ReachablePortOverride = relay.Port;
        await SaveAgentCertificate();
        Assert.Equal(ConnectResult.Connected, await _agent.Get<IIotConnect>().EnsureConnectedAsync());

        // Cast to the concrete IotConnect to read IsConnectionEstablished.
        var iotConnect = (IotConnect)_agent.Get<IIotConnect>();
        Assert.True(iotConnect.IsConnectionEstablished);

        // From here the relay keeps both sockets open but drops every byte, so nothing from the
        // broker reaches the agent.
        relay.Freeze();
        // Runs the watchdog check immediately; it must find the silent connection lost.
        await _agent.Get<IIotConnectionWatchdog>().CheckNowAsync(ConnectionCheckReason.NetworkChanged);

        Assert.False(iotConnect.IsConnectionEstablished);
        // Losing the connection sends the agent back to polling the API for pending commands.
        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(FakeAgentApi.PendingCommandsPolling)) > 0));
    }

    [Fact]
    public async Task Connect_ToABrokerWhoseCertificateIsRejected_AsksForAnAgentRestart()
    {
        var restarts = new CountingRestartHandler();
        // A broker presenting a self-signed certificate issued for localhost.
        await using var untrusted = new TestBroker(X509CertificateLoader.LoadPkcs12(TestCertificates.SelfSignedPfx("localhost"), null));
        await untrusted.Start();
        // Both ports lead to the untrusted broker, so fallback cannot reach another one.
        var ports = new FallbackPorts(untrusted.Port, untrusted.Port);
        using var agent = new TestAgent(isCli: false, configure: services =>
        {
            services.RemoveAll<IIotSettings>();
            services.AddSingleton<IIotSettings>(sp => new LocalIotSettings(sp.GetRequiredService<IIotPathResolver>(), untrusted.Port));
            services.AddSingleton<IIotPortSelector>(ports);
            services.AddSingleton<CyvaRio.Apis.IAgentApi>(_agentApi);
            // Counts restart requests instead of restarting anything.
            services.AddSingleton<ICertificateRejectionRestartHandler>(restarts);
        });
        await TestPackages.WriteSettings(agent, _agentId);
        var settings = agent.Get<IIotSettingsFactory>().GetSettings("Production");
        Directory.CreateDirectory(Path.GetDirectoryName(settings.CertificatePath)!);
        await File.WriteAllBytesAsync(settings.CertificatePath, TestCertificates.SelfSignedPfx("agent"));

        // The connect fails, and at least one restart is requested.
        Assert.Equal(ConnectResult.Failure, await agent.Get<IIotConnect>().EnsureConnectedAsync());
        Assert.True(restarts.Requests > 0);
    }

    private sealed class CountingRestartHandler : ICertificateRejectionRestartHandler
    {
        /// <summary>
        /// Incremented once per HandleCertificateRejectionAsync call.
        /// </summary>
        public int Requests { get; private set; }

        public ValueTask HandleCertificateRejectionAsync()
        {
            Requests++;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// IoT settings for a broker on localhost at the given port. The certificate, data and manifest
    /// paths come from the path resolver for this settings' environment.
    /// </summary>
    private sealed class LocalIotSettings(IIotPathResolver pathResolver, int port) : IIotSettings
    {
        public string Environment => "production";
        public string TcpServer => "localhost";
        public int TcpServerPort => port;
        public string CertificatePath => pathResolver.ResolveAgentCertificatePath(Environment);
        public string DataPath => pathResolver.ResolveAgentDataPath(Environment);
        public string BootstrapCertificateManifestPath => pathResolver.ResolveManifestAssemblyPath(Environment);
    }

    private sealed class FallbackPorts(int configuredPort, int reachablePort) : IIotPortSelector
    {
        public int ConfiguredPort => configuredPort;
        public int Reachable { get; private set; }
        public int? ReachablePortOverride { get; set; }

        /// <summary>
        /// The configured port comes first, then the override if set, or else the reachable port
        /// given at construction.
        /// </summary>
        public IReadOnlyList<int> GetPortsToTry(int configured) => [configured, ReachablePortOverride ?? reachablePort];

        /// <summary>
        /// Called with the port that worked; tests read it back through Reachable.
        /// </summary>
        public void RecordReachablePort(int port) => Reachable = port;

        public void ResetReachablePort() => Reachable = 0;
    }
}

/// <summary>
/// Passes TCP connections on to a local port until frozen; frozen, it keeps them open but passes
/// nothing more.
/// </summary>
internal sealed class TestRelay : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port; Port reads it back after Start.
    /// </summary>
    private readonly System.Net.Sockets.TcpListener _listener = new(System.Net.IPAddress.Loopback, 0);
    private readonly int _targetPort;
    /// <summary>
    /// Volatile, so the pumps running on pool threads see Freeze without a lock.
    /// </summary>
    private volatile bool _frozen;

    public int Port => ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;

    public TestRelay(int targetPort)
    {
        _targetPort = targetPort;
        _listener.Start();
        // The accept loop runs in the background for the relay's lifetime. Each accepted client
        // gets its own connection to the target port and one pump per direction.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var target = new System.Net.Sockets.TcpClient();
                await target.ConnectAsync(System.Net.IPAddress.Loopback, _targetPort);
                _ = Pass(client.GetStream(), target.GetStream());
                _ = Pass(target.GetStream(), client.GetStream());
            }
        });
    }

    public void Freeze() => _frozen = true;

    private async Task Pass(Stream from, Stream to)
    {
        var buffer = new byte[16384];
        int read;
        // Keeps reading while frozen and discards what it reads, so neither side is blocked or
        // sees the connection close. A read of zero bytes means the peer closed, which ends the
        // pump.
        while ((read = await from.ReadAsync(buffer)) > 0)
        {
            if (!_frozen)
                await to.WriteAsync(buffer.AsMemory(0, read));
        }
    }

    /// <summary>
    /// Stops accepting new connections; connections already relayed keep their pumps until one side
    /// closes.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
