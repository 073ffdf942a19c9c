/*
 * Sends every call through one helper, Send, which builds the HTTPS URI from the environment's
 * host, writes the body as JSON and adds a bearer token. Send turns every outcome into a Response
 * that carries a ResponseStatus. The token is shared state: GetToken fetches it under a semaphore
 * when none is held or when a 401 asks for renewal. MapSettings replaces it whenever a Starting or
 * Sync reply carries a new one. The mapping helpers report an Ok reply with no usable body as
 * ServerError.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CyvaRio.Apis.Requests;
using CyvaRio.Apis.Responses;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Infra.Communication;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.Os;
using CyvaRio.Infra.Serializers;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;

namespace CyvaRio.Apis;

/// <summary>
/// The agent's client of the agent API server, over HTTPS on port 443 of the host of the agent's
/// environment. Calls authenticate with a bearer token that the agent gets for its encrypted ids
/// and that Starting and Sync renew. A server that cannot be reached or does not answer in time
/// gives Timeout, any other failure ServerError; no call throws.
/// </summary>
internal class AgentApi : IAgentApi
{
    /// <summary>
    /// This is the name of the configured HttpClient that Send asks the factory for.
    /// </summary>
    internal const string HttpClientName = nameof(AgentApi);

    /// <summary>
    /// Keyed by the environment name that the converter returns. An environment with no entry makes
    /// Host throw KeyNotFoundException inside Send's try, which ends as ServerError.
    /// </summary>
    private static readonly Dictionary<string, string> Hosts = new()
    {
        { "production", "agent-api.production.example" },
        { "stage", "agent-api.stage.example" }
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAgentSettings _agentSettings;
    private readonly IAgentToGlobalEnvironmentConverter _environmentConverter;
    private readonly ICryptographer _cryptographer;
    private readonly IOsTypeProvider _osTypeProvider;
    private readonly IJsonifier _jsonifier;
    private readonly ILogger<AgentApi> _logger;
    /// <summary>
    /// Serializes every read and fetch of _token in GetToken, so two callers never post token
    /// requests at the same moment.
    /// </summary>
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);
    /// <summary>
    /// Null until the first token request or settings reply. After that, every authenticated call
    /// reuses it.
    /// </summary>
    private string _token;

    public AgentApi(IHttpClientFactory httpClientFactory,
        IAgentSettings agentSettings,
        IAgentToGlobalEnvironmentConverter environmentConverter,
        ICryptographer cryptographer,
        IOsTypeProvider osTypeProvider,
        IJsonifier jsonifier,
        ILogger<AgentApi> logger)
    {
        _httpClientFactory = httpClientFactory;
        _agentSettings = agentSettings;
        _environmentConverter = environmentConverter;
        _cryptographer = cryptographer;
        _osTypeProvider = osTypeProvider;
        _jsonifier = jsonifier;
        _logger = logger;
    }

    /// <summary>
    /// Evaluated on every request, so a changed environment in the settings takes effect on the
    /// next call.
    /// </summary>
    public string Host => Hosts[_environmentConverter.Convert(_agentSettings.Environment)];

    public async Task<Response<AgentSyncDataDto>> Starting()
    {
        // Posts the lifetime fields of the settings. The reply goes through MapSettings, which may
        // also store a new token.
        var response = await Send<AgentSettingsResponse>(HttpMethod.Post, "agent/starting", CreateLifetimeRequest<LifetimeRequest>());
        return MapSettings(response);
    }

    public async Task<Response> Stopping() =>
        (await Send<object>(HttpMethod.Post, "agent/stopping", CreateLifetimeRequest<AgentStoppingRequest>())).Status;

    /// <summary>
    /// Sync sends no body. Like Starting, its reply can renew the token.
    /// </summary>
    public async Task<Response<AgentSyncDataDto>> Sync() =>
        MapSettings(await Send<AgentSettingsResponse>(HttpMethod.Get, "agent/sync"));

    /// <summary>
    /// The request takes a list of ids, and this sends a list of one.
    /// </summary>
    public async Task<Response> AcknowledgeCommand(Guid commandId) =>
        (await Send<object>(HttpMethod.Post, "agent/commands/acknowledge",
            new AcknowledgeCommandsRequest { CommandIds = [commandId] })).Status;

    public async Task<Response> Pong() => (await Send<object>(HttpMethod.Post, "agent/pong")).Status;

    public async Task<Response> RequestPing() => (await Send<object>(HttpMethod.Post, "agent/ping-request")).Status;

    public Task<Response<AgentPendingCommandsDto>> PendingCommands() => GetPendingCommands("agent/commands/pending");

    public Task<Response<AgentPendingCommandsDto>> PendingCommandsPolling() => GetPendingCommands("agent/commands/pending/polling");

    /// <summary>
    /// Sends one log event; failures are dropped without logging, since a log line about them
    /// would be sent here again.
    /// </summary>
    public async Task Trace(string messageTemplate, Dictionary<string, string> properties)
    {
        await Send<object>(HttpMethod.Post, "agent/trace",
            new LogMessageRequest { MessageTemplate = messageTemplate, Properties = properties }, logFailure: false);
    }

    public async Task<string> GetAccountIdByAgentId(string agentId)
    {
        // The agent id is escaped because it becomes a segment of the path itself.
        var response = await Send<string>(HttpMethod.Get, $"agent/{Uri.EscapeDataString(agentId)}/account");
        return response.Value;
    }

    public async Task<Response<string>> HealthCheck()
    {
        // Sent without a token, so the check works before the agent has any.
        var response = await Send<AgentHealthCheckResponse>(HttpMethod.Get, "agent/health", authenticate: false);
        // An Ok reply yields the server's region text. Any failure yields just its status.
        return response.Status == ResponseStatus.Ok ? response.Value?.Region : response.Status;
    }

    public Task<Response<AgentRelationsDto>> GetAgentRelations() => Send<AgentRelationsDto>(HttpMethod.Get, "agent/relations");

    private async Task<Response<AgentPendingCommandsDto>> GetPendingCommands(string route)
    {
        var response = await Send<PendingCommandsResponse>(HttpMethod.Get, route);
        // An Ok with no body is turned into ServerError, so callers never get an Ok that has no
        // commands to map.
        return response.Status == ResponseStatus.Ok && response.Value is not null
            ? Mapper.MapPendingCommandsResponse(response.Value)
            : response.Status == ResponseStatus.Ok ? ResponseStatus.ServerError : response.Status;
    }

    /// <summary>
    /// For example, a Timeout from Send stays Timeout, and an Ok whose body is null becomes
    /// ServerError. A body that the mapper throws on is logged and also becomes ServerError.
    /// </summary>
    private Response<AgentSyncDataDto> MapSettings(Response<AgentSettingsResponse> response)
    {
        if (response.Status != ResponseStatus.Ok || response.Value is null)
        {
            return response.Status == ResponseStatus.Ok ? ResponseStatus.ServerError : response.Status;
        }

        try
        {
            var syncData = Mapper.MapSettingsResponse(response.Value);
            // An empty token in the reply keeps the current one rather than clearing it.
            if (!string.IsNullOrEmpty(syncData.Token))
            {
                _token = syncData.Token;
            }

            return syncData;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Agent settings reply could not be mapped");
            return ResponseStatus.ServerError;
        }
    }

    /// <summary>
    /// Starting and Stopping share these fields, and the type parameter lets Stopping send its own
    /// request record filled the same way. The "G" format writes the OS type's enum member name.
    /// </summary>
    private T CreateLifetimeRequest<T>() where T : LifetimeRequest, new() => new()
    {
        AgentId = _agentSettings.AgentId,
        AccountId = _agentSettings.AccountId,
        AccountAgentInstallationId = _agentSettings.AccountAgentInstallationId,
        Version = _agentSettings.Version.ToString(),
        MachineName = Environment.MachineName,
        OsType = _osTypeProvider.OsType.ToString("G")
    };

    /// <summary>
    /// Sends one request; an expired token (401) is renewed once and the request sent again.
    /// </summary>
    private async Task<Response<T>> Send<T>(HttpMethod method, string route, object body = null,
        bool authenticate = true, bool logFailure = true)
    {
        try
        {
            // One client serves both passes of the loop and is passed on to GetToken for the token
            // request.
            using var client = _httpClientFactory.CreateClient(HttpClientName);
            var uri = new Uri($"https://{Host}/api/{route}");

            // There are at most two passes. Pass 1 happens only after a 401 on pass 0 and renews
            // the token first. A second 401 falls through to the ServerError branch.
            for (var attempt = 0; ; attempt++)
            {
                // The message is built anew on each pass, since HttpClient refuses to send the
                // same HttpRequestMessage twice.
                using var request = new HttpRequestMessage(method, uri);
                if (body is not null)
                {
                    // The content is created fresh on each pass because disposing the previous
                    // message also disposes its content.
                    request.Content = new StringContent(_jsonifier.Serialize(body), Encoding.UTF8, "application/json");
                }

                if (authenticate)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken(client, attempt > 0));
                }

                using var response = await client.SendAsync(request);
                // Only authenticated calls retry. For an unauthenticated call, a 401 is an
                // ordinary failure.
                if (response.StatusCode == HttpStatusCode.Unauthorized && authenticate && attempt == 0)
                {
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    if (logFailure)
                        _logger.LogWarning("Agent API {Route} answered {StatusCode}", route, (int)response.StatusCode);
                    return ResponseStatus.ServerError;
                }

                var content = await response.Content.ReadAsStringAsync();
                // An empty or whitespace body counts as Ok with no value rather than as a
                // deserialization error.
                return string.IsNullOrWhiteSpace(content) ? new Response<T> { Status = ResponseStatus.Ok } : _jsonifier.Deserialize<T>(content);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Connection failures and cancellations, which HttpClient raises when its timeout
            // elapses, are reported as Timeout.
            if (logFailure)
                _logger.LogWarning("Agent API {Route} is unreachable: {Message}", route, e.Message);
            return ResponseStatus.Timeout;
        }
        catch (Exception e)
        {
            // Anything else becomes ServerError, such as a failed token request, an unknown host
            // key or JSON that cannot be read.
            if (logFailure)
                _logger.LogWarning(e, "Agent API {Route} failed", route);
            return ResponseStatus.ServerError;
        }
    }

    private async Task<string> GetToken(HttpClient client, bool renew)
    {
        await _tokenSemaphore.WaitAsync();
        try
        {
            // A held token is reused unless the caller is retrying after a 401.
            if (_token is not null && !renew)
            {
                return _token;
            }

            // The token request carries the account id and agent id encrypted by the
            // cryptographer, and it has no bearer header of its own.
            var tokenRequest = new AgentTokenRequest(_cryptographer.Encrypt(_agentSettings.AccountId),
                _cryptographer.Encrypt(_agentSettings.AgentId.ToString()));
            using var response = await client.PostAsync($"https://{Host}/api/agent/token",
                new StringContent(_jsonifier.Serialize(tokenRequest), Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                // Throwing here lets Send's general catch turn a failed token request into a
                // ServerError for the original call.
                throw new InvalidOperationException($"Agent token request answered {(int)response.StatusCode}");
            }

            _token = _jsonifier.Deserialize<AgentTokenResponse>(await response.Content.ReadAsStringAsync()).Token;
            return _token;
        }
        finally
        {
            // Released in finally, so a failed token request does not leave later callers waiting.
            _tokenSemaphore.Release();
        }
    }
}
