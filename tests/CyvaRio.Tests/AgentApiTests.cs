/*
 * Runs the agent's IAgentApi against a local HTTPS server on a free loopback port whose routes
 * hand out a chain of tokens: /token gives "first", /starting accepts only "Bearer first" and
 * returns settings carrying "second", and /sync accepts only "Bearer second". The agent's named
 * HttpClient connects every request to that port, so the agent keeps its own host names and paths.
 * Request bodies of token, starting and stopping are kept in arrival order for checks. The second
 * test covers how a 500 reply and a stopped server come back as statuses instead of exceptions.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CyvaRio.Apis;
using CyvaRio.Infra.Communication;
using CyvaRio.Settings.Models;
using CyvaRio.Settings.Repository;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Tests;

public class AgentApiTests : IAsyncLifetime
{
    /// <summary>
    /// Taken when the test class is built, before InitializeAsync binds Kestrel to it.
    /// </summary>
    private readonly int _port = TestBroker.FreePort();
    /// <summary>
    /// Only the token, starting and stopping routes add to this, so index 0 is the token request
    /// and the last entry is the stopping request in the first test.
    /// </summary>
    private readonly List<JsonObject> _requests = [];
    private WebApplication _server;
    private TestAgent _agent;
    /// <summary>
    /// Written into the agent's settings file at setup and expected back as "agentId" in the
    /// stopping body.
    /// </summary>
    private Guid _agentId = Guid.NewGuid();

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, _port, listen => listen.UseHttps(TestCertificates.Localhost)));
        _server = builder.Build();
        _server.MapPost("/api/agent/token", (JsonObject request) => Record(request, Results.Json(new { token = "first" })));
        _server.MapPost("/api/agent/starting", (HttpRequest http, JsonObject request) =>
            Authorized(http, "first") ? Record(request, Results.Json(SettingsReply("second"))) : Results.Unauthorized());
        _server.MapGet("/api/agent/sync", (HttpRequest http) =>
            Authorized(http, "second") ? Results.Json(SettingsReply("third")) : Results.Unauthorized());
        _server.MapPost("/api/agent/stopping", (JsonObject request) => Record(request, Results.Ok()));
        // Always 500, which the second test expects as ResponseStatus.ServerError.
        _server.MapGet("/api/agent/commands/pending", () => Results.StatusCode(500));
        _server.MapGet("/api/agent/health", () => Results.Json(new { region = "eu" }));
        await _server.StartAsync();

        // The agent API host resolves to the local server.
        _agent = new TestAgent(configure: services => services.AddHttpClient(AgentApi.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                ConnectCallback = async (_, cancellationToken) =>
                {
                    // The endpoint argument is ignored, so whatever host the agent asks for, the
                    // socket goes to the local server.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, _port, cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
            }));
        await TestPackages.WriteSettings(_agent, _agentId);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _agent.Dispose();
    }

    private IResult Record(JsonObject request, IResult result)
    {
        _requests.Add(request);
        return result;
    }

    /// <summary>
    /// An exact string match, so a missing header or any other token gives 401.
    /// </summary>
    private static bool Authorized(HttpRequest request, string token) => request.Headers.Authorization == $"Bearer {token}";

    /// <summary>
    /// In this $$ raw string single braces are literal JSON and {{token}} inserts the token;
    /// windows472Checksum is expected back as WinDotNet472Checksum.
    /// </summary>
    private static JsonObject SettingsReply(string token) => JsonNode.Parse($$"""
        {
          "status": "NotActive", "environment": "QA", "token": "{{token}}", "logVerbosity": "Debug", "folderId": 7,
          "commandsSignatureSettings": { "signaturePublicKey": "KEY" },
          "subscribeSettings": { "pubNubSubscribeKey": "sub-key", "pubNubPresenceTimeout": 0 },
          "recurringCommands": [ { "name": "Inventory", "runArguments": "-all", "intervalSeconds": 300, "windows472Checksum": "abc" } ]
        }
        """)!.AsObject();

    [Fact]
    public async Task AgentApi_AuthenticatesWithItsToken_MapsTheSettingsReply_AndTakesTheNewerToken()
    {
        var agentApi = _agent.Get<IAgentApi>();

        // The order matters: Sync succeeds only with "second", which the agent can know only from
        // the Starting reply, and Starting needs "first" from /token.
        var starting = await agentApi.Starting();
        var sync = await agentApi.Sync();
        var stopping = await agentApi.Stopping();

        Assert.Equal(ResponseStatus.Ok, starting.Status);
        Assert.Equal(AgentStatus.NotActive, starting.Value.Status);
        Assert.Equal("QA", starting.Value.Environment);
        Assert.Equal("Debug", starting.Value.LogVerbosity);
        Assert.Equal(7, starting.Value.FolderId);
        Assert.Equal("KEY", starting.Value.CommandsSignaturePublicKey);
        Assert.Equal("sub-key", starting.Value.PubNubSettings.SubscribeKey);
        Assert.Equal(0, starting.Value.PubNubSettings.PresenceTimeout);
        var recurring = Assert.Single(starting.Value.RecurringCommands);
        Assert.Equal(("Inventory", "-all", 300, "abc"), (recurring.Name, recurring.RunArguments, recurring.IntervalSeconds, recurring.WinDotNet472Checksum));
        // Sync is accepted only with the token that Starting handed back.
        Assert.Equal(ResponseStatus.Ok, sync.Status);
        Assert.Equal(ResponseStatus.Ok, stopping.Status);

        var settings = await _agent.Get<IAgentSettingsRepository>().Read();
        // The token request carries the settings file's account and agent id values as they are
        // stored.
        Assert.Equal((settings.AccountId, settings.AgentId), ((string)_requests[0]["encryptedAccountId"], (string)_requests[0]["encryptedAgentId"]));
        Assert.Equal(_agentId.ToString(), (string)_requests[^1]["agentId"]);
        Assert.Equal(Environment.MachineName, (string)_requests[^1]["machineName"]);
        Assert.Equal("Windows", (string)_requests[^1]["osType"]);
    }

    [Fact]
    public async Task AgentApi_ReportsServerErrorsAndAnUnreachableServer_WithoutThrowing()
    {
        var agentApi = _agent.Get<IAgentApi>();

        var health = await agentApi.HealthCheck();
        var pending = await agentApi.PendingCommands();
        // With the server stopped the connection fails, and Pong is expected to report
        // ResponseStatus.Timeout rather than throw.
        await _server.StopAsync();
        var pong = await agentApi.Pong();

        Assert.Equal((ResponseStatus.Ok, "eu"), (health.Status, health.Value));
        Assert.Equal(ResponseStatus.ServerError, pending.Status);
        Assert.Equal(ResponseStatus.Timeout, pong.Status);
    }
}
