using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Commands.Receivers.Iot.Provisions;
using CyvaRio.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CyvaRio.Tests;

public class IotTests : IAsyncLifetime
{
    private const string ProvisionTopic = "$aws/provisioning-templates/galromex-agent-provisioning-template/provision/json";

    private readonly TestBroker _broker = new();
    private readonly FallbackPorts _ports;
    private readonly TestAgent _agent;
    private readonly Guid _agentId = Guid.NewGuid();

    public IotTests()
    {
        // The configured port is closed, so every connect falls back to the broker's port.
        _ports = new FallbackPorts(TestBroker.FreePort(), _broker.Port);
        _agent = new TestAgent(isCli: false, configure: services =>
        {
            services.RemoveAll<IIotSettings>();
            services.AddSingleton<IIotSettings>(sp => new LocalIotSettings(sp.GetRequiredService<IIotPathResolver>(), _ports.ConfiguredPort));
            services.AddSingleton<IIotPortSelector>(_ports);
        });
    }

    public async Task InitializeAsync()
    {
        await _broker.Start();
        await TestPackages.WriteSettings(_agent, _agentId);
    }

    public async Task DisposeAsync()
    {
        await _broker.DisposeAsync();
        _agent.Dispose();
    }

    private IIotSettings Settings => _agent.Get<IIotSettingsFactory>().GetSettings("Production");

    [Fact]
    public async Task Connect_FallsBackToTheReachablePort_SubscribesToTheCommandTopics_AndReusesTheConnection()
    {
        var clientId = _agent.Get<IAgentSettings>().IotClientId;
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.CertificatePath)!);
        await File.WriteAllBytesAsync(Settings.CertificatePath, TestCertificates.SelfSignedPfx("agent"));
        await _agent.Get<IIotRepository>().CertificateProvisionedForClientId(Settings.DataPath, clientId);
        var iotConnect = _agent.Get<IIotConnect>();

        Assert.Equal(ConnectResult.Connected, await iotConnect.EnsureConnectedAsync());
        Assert.Equal(ConnectResult.Exist, await iotConnect.EnsureConnectedAsync());

        Assert.Equal(_broker.Port, _ports.Reachable);
        Assert.Contains(clientId, _broker.ConnectedClients);
        Assert.Equal(
            [$"commands/001234567890123456/{_agentId}/{Environment.MachineName}", $"commands/001234567890123456/{_agentId}", "commands/001234567890123456", "commands"],
            _broker.Subscriptions.Distinct().OrderByDescending(topic => topic.Length));
        iotConnect.Disconnect();
    }

    [Fact]
    public async Task Provision_RequestsACertificate_ProvisionsIt_AndSavesItForTheClientId()
    {
        using var issued = TestCertificates.Issue("agent");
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
        Assert.Contains(_agentId.ToString(), _broker.ConnectedClients);
        using var saved = X509CertificateLoader.LoadPkcs12FromFile(Settings.CertificatePath, null);
        Assert.Equal(issued.Thumbprint, saved.Thumbprint);
        Assert.True(saved.HasPrivateKey);
        Assert.Equal(_agent.Get<IAgentSettings>().IotClientId,
            await _agent.Get<IIotRepository>().CertificateProvisionedForClientId(Settings.DataPath));
    }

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

        public IReadOnlyList<int> GetPortsToTry(int configured) => [configured, reachablePort];

        public void RecordReachablePort(int port) => Reachable = port;

        public void ResetReachablePort() => Reachable = 0;
    }
}
