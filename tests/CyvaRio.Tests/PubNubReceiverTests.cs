/*
 * Drives the agent's PubNub receiver end to end. Each test changes the received settings through
 * Apply, then checks what three things recorded: the local PubNub server, the CONNECT proxy in
 * front of it, and the agent API. The constructor links the proxy to the server's port and
 * registers both the proxy and the agent API in the agent's container, so the receiver's HTTPS
 * traffic reaches the local server. InitializeAsync starts the server and writes signed settings
 * before any test runs. DisposeAsync tears things down in the reverse of their creation order.
 */
using System.Net;
using CyvaRio.Apis;
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Infra.Proxy;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Tests;

/// <summary>
/// The PubNub receiver through the real connection factory, wrapper and SDK stand-in, whose HTTPS
/// goes through a proxy (the agent's HTTPS_PROXY setting) to a local PubNub server.
/// </summary>
public class PubNubReceiverTests : IAsyncLifetime
{
    private const string AccountId = "001234567890123456";

    private readonly FakeAgentApi _agentApi = new();
    private readonly TestPubNub _pubNub = new();
    private readonly TestProxy _proxy;
    private readonly TestAgent _agent;

    public PubNubReceiverTests()
    {
        // The proxy needs the server's port before the agent is built. Every tunnel it opens lands
        // on that port, whatever host the client asks for.
        _proxy = new TestProxy(_pubNub.Port);
        _agent = new TestAgent(isCli: false, configure: services =>
        {
            services.AddSingleton<IAgentApi>(_agentApi);
            // Sends the agent's outgoing HTTPS through the test proxy, whose recorded targets show
            // which origin host the receiver chose.
            services.AddSingleton<IProxySettings>(new LocalProxy(_proxy.Port));
        });
    }

    public async Task InitializeAsync()
    {
        await _pubNub.Start();
        await CommandTests.WriteSignedSettings(_agent);
    }

    public async Task DisposeAsync()
    {
        _agent.Dispose();
        _proxy.Dispose();
        await _pubNub.DisposeAsync();
    }

    /// <summary>
    /// The channels the receiver is expected to subscribe with: the agent id and the account id,
    /// comma-joined, as the server records them from the request path.
    /// </summary>
    private string Channels => $"{_agent.Get<IAgentSettings>().AgentId},{AccountId}";

    /// <summary>
    /// Each call replaces the received status and PubNub settings. A null key or origin is passed
    /// through unchanged, so a test can check an active agent that has no key.
    /// </summary>
    private ValueTask Apply(AgentStatus status, string subscribeKey = null, string customOrigin = null) =>
        _agent.Get<IAgentSettingsManager>().UpdateSettings(new AgentSettingsReceived
        {
            Status = status,
            PubNubSettings = new PubNubSettings { SubscribeKey = subscribeKey, CustomOrigin = customOrigin }
        });

    [Fact]
    public async Task Receiver_SubscribesForAnActiveAgentWithAKey_RunsWhatArrives_FollowsAKeyChange_AndLeavesWhenNotActive()
    {
        await Apply(AgentStatus.Active);
        // An absence cannot be awaited, so a fixed wait gives the receiver time to subscribe
        // before the test checks that it did not.
        await Task.Delay(300);
        Assert.Empty(_pubNub.Subscribes);

        await Apply(AgentStatus.Active, "key-1");
        Assert.True(await Eventually.True(() => _pubNub.Subscribes.Contains(("key-1", Channels))));
        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(IAgentApi.PendingCommands)) == 1));
        // A signed Ping arrives on the account channel. A single Pong through the agent API shows
        // the message was accepted and run.
        _pubNub.Publish("key-1", AccountId, CommandTests.Signed("Ping"));
        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(IAgentApi.Pong)) == 1));

        await Apply(AgentStatus.Active, "key-2");
        Assert.True(await Eventually.True(() => _pubNub.Subscribes.Contains(("key-2", Channels))));
        // A key change must both subscribe under the new key and leave under the old one.
        Assert.True(await Eventually.True(() => _pubNub.Leaves.Contains("key-1")));

        // Leaving is driven by the status alone: the key is still set here.
        await Apply(AgentStatus.NotActive, "key-2");
        Assert.True(await Eventually.True(() => _pubNub.Leaves.Contains("key-2")));
    }

    [Fact]
    public async Task Receiver_KeepsTheDefaultOrigin_UnlessTheCustomOneIsAPubNubHost()
    {
        // An origin that is not a PubNub host is ignored, so the tunnel goes to the default origin
        // instead.
        await Apply(AgentStatus.Active, "key-1", "pubnub.attacker.example");
        Assert.True(await Eventually.True(() => _proxy.Targets.Contains("ps.pndsn.com:443")));

        await Apply(AgentStatus.Active, "key-2", "customer.pubnubapi.com");
        Assert.True(await Eventually.True(() => _proxy.Targets.Contains("customer.pubnubapi.com:443")));
        Assert.DoesNotContain(_proxy.Targets, target => target.StartsWith("pubnub.attacker.example"));
    }

    [Fact]
    public async Task Receiver_StartsPollingWhenTheSubscriptionFails()
    {
        await Apply(AgentStatus.Active, "key-1");
        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(IAgentApi.PendingCommands)) == 1));
        // Counts the polls made before the failure, so that only new ones satisfy the check below.
        var polls = _agentApi.Count(nameof(IAgentApi.PendingCommandsPolling));

        // From here on, every subscribe request gets a 500.
        _pubNub.Failing = true;

        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(IAgentApi.PendingCommandsPolling)) > polls));
    }

    private sealed class LocalProxy(int port) : IProxySettings
    {
        public Uri GetProxyUri() => new($"http://127.0.0.1:{port}");

        public NetworkCredential GetProxyCredentials() => null;
    }
}
