// Stand-in for PubNub's .NET SDK (namespace PubnubApi), which no package registry here serves.
// It holds only the members that CyvaRio's PubnubConnectionFactory, PubnubWrapper and PubnubLog
// call, and does the SDK's work for real: it subscribes to the channels by HTTPS long-poll against
// PNConfiguration.Origin, hands each message and each connect, reconnect and error status to the
// listeners, and reconnects after a failure.
using System.Net;
using System.Text.Json;

namespace PubnubApi;

public class UserId(string id)
{
    public override string ToString() => id;
}

public enum PNReconnectionPolicy
{
    NONE,
    LINEAR
}

public enum PubnubLogLevel
{
    None,
    Error,
    Warning,
    Info,
    Debug,
    Trace
}

public enum PNHeartbeatNotificationOption
{
    None,
    Failures
}

public enum PNStatusCategory
{
    PNConnectedCategory,
    PNReconnectedCategory,
    PNNetworkIssuesCategory,
    PNUnexpectedDisconnectCategory,
    PNBadRequestCategory,
    PNAccessDeniedCategory
}

public enum PNOperationType
{
    PNSubscribeOperation
}

public class Proxy(Uri uri)
{
    public Uri Uri { get; } = uri;

    public NetworkCredential Credentials { get; set; }
}

public class PNConfiguration(UserId userId)
{
    public UserId UserId { get; } = userId;
    public string SubscribeKey { get; set; }
    public bool Secure { get; set; } = true;
    public string Origin { get; set; } = "ps.pndsn.com";
    public PNReconnectionPolicy ReconnectionPolicy { get; set; } = PNReconnectionPolicy.NONE;
    public PubnubLogLevel LogLevel { get; set; } = PubnubLogLevel.None;
    public int PresenceTimeout { get; set; } = 300;
    /// <summary>
    /// This stub never reads this option and reports no heartbeat status, while PubNub's SDK with
    /// Failures reports failed heartbeats to the status listener.
    /// </summary>
    public PNHeartbeatNotificationOption HeartbeatNotificationOption { get; set; } = PNHeartbeatNotificationOption.Failures;
    public bool SuppressLeaveEvents { get; set; }
    public Proxy Proxy { get; set; }
}

public interface IPubnubLogger
{
    void Trace(string logText);
    void Debug(string logText);
    void Info(string logText);
    void Warn(string logText);
    void Error(string logText);
}

public class PNErrorData(string information, Exception throwable)
{
    public string Information { get; } = information;
    public Exception Throwable { get; } = throwable;
}

public class PNStatus
{
    public bool Error { get; init; }
    public PNStatusCategory Category { get; init; }
    public int StatusCode { get; init; }
    public PNOperationType Operation { get; init; }
    public PNErrorData ErrorData { get; init; }
}

public class PNMessageResult<T>
{
    public T Message { get; init; }
    public string Channel { get; init; }
}

public class PNPresenceEventResult
{
    public string Event { get; init; }
    public string Channel { get; init; }
}

public class SubscribeCallbackExt(
    Action<Pubnub, PNMessageResult<object>> messageCallback,
    Action<Pubnub, PNPresenceEventResult> presenceCallback,
    Action<Pubnub, PNStatus> statusCallback)
{
    internal void Message(Pubnub pubnub, PNMessageResult<object> message) => messageCallback(pubnub, message);
    /// <summary>
    /// In this stub nothing ever invokes the presence callback. PubNub's SDK calls it for presence
    /// events on channels subscribed with presence.
    /// </summary>
    internal void Presence(Pubnub pubnub, PNPresenceEventResult presence) => presenceCallback(pubnub, presence);
    internal void Status(Pubnub pubnub, PNStatus status) => statusCallback(pubnub, status);
}

public class SubscribeOperation<T>(Pubnub pubnub)
{
    private string[] _channels = [];

    public SubscribeOperation<T> Channels(string[] channels)
    {
        _channels = channels;
        return this;
    }

    /// <summary>
    /// In this stub, Execute replaces the subscription: StartSubscribeLoop cancels the earlier loop
    /// and polls only these channels. PubNub's SDK adds the channels to those already subscribed.
    /// </summary>
    public void Execute() => pubnub.StartSubscribeLoop(_channels);
}

public class Pubnub
{
    // The server holds a subscribe request open for up to 280 seconds.
    private static readonly TimeSpan SubscribeRequestTimeout = TimeSpan.FromSeconds(310);
    private static readonly TimeSpan LinearReconnectDelay = TimeSpan.FromSeconds(3);

    private readonly List<SubscribeCallbackExt> _listeners = [];
    private readonly HttpClient _httpClient;
    private IPubnubLogger _logger;
    private CancellationTokenSource _subscribeCts;
    private string[] _channels = [];

    public Pubnub(PNConfiguration configuration)
    {
        PNConfig = configuration;
        var handler = new HttpClientHandler();
        if (configuration.Proxy is not null)
        {
            handler.Proxy = new WebProxy(configuration.Proxy.Uri) { Credentials = configuration.Proxy.Credentials };
            handler.UseProxy = true;
        }

        _httpClient = new HttpClient(handler) { Timeout = SubscribeRequestTimeout };
    }

    public PNConfiguration PNConfig { get; }

    public void SetLogger(IPubnubLogger logger) => _logger = logger;

    public void AddListener(SubscribeCallbackExt listener)
    {
        lock (_listeners)
        {
            _listeners.Add(listener);
        }
    }

    public SubscribeOperation<T> Subscribe<T>() => new(this);

    public void UnsubscribeAll<T>()
    {
        var channels = _channels;
        Interlocked.Exchange(ref _subscribeCts, null)?.Cancel();
        _channels = [];

        if (channels.Length > 0 && !PNConfig.SuppressLeaveEvents)
        {
            _ = LeaveAsync(channels);
        }
    }

    public void Destroy()
    {
        UnsubscribeAll<string>();
        lock (_listeners)
        {
            _listeners.Clear();
        }
    }

    internal void StartSubscribeLoop(string[] channels)
    {
        _channels = channels;
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _subscribeCts, cts)?.Cancel();
        _ = Task.Run(() => SubscribeLoopAsync(channels, cts.Token));
    }

    private string BaseUrl => $"{(PNConfig.Secure ? "https" : "http")}://{PNConfig.Origin}";

    private string ChannelsPath(string[] channels) => string.Join(",", channels.Select(Uri.EscapeDataString));

    private async Task SubscribeLoopAsync(string[] channels, CancellationToken cancellationToken)
    {
        var timetoken = "0";
        var connected = false;
        var failures = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A handshake (timetoken 0) answers at once, so a connect or reconnect is known
                // without waiting for a message; after a reconnect the subscribe goes on from the
                // last timetoken, so what was published meanwhile still arrives.
                var (statusCode, envelope) = await SubscribeRequestAsync(channels, connected ? timetoken : "0", cancellationToken);
                using var document = envelope;
                var nextTimetoken = document.RootElement.GetProperty("t").GetProperty("t").GetString();

                if (!connected)
                {
                    connected = true;
                    Log(PubnubLogLevel.Info, $"Subscribed to {ChannelsPath(channels)}");
                    NotifyStatus(new PNStatus
                    {
                        Category = failures > 0 ? PNStatusCategory.PNReconnectedCategory : PNStatusCategory.PNConnectedCategory,
                        StatusCode = statusCode,
                        Operation = PNOperationType.PNSubscribeOperation
                    });
                    failures = 0;
                    if (timetoken != "0")
                    {
                        continue;
                    }
                }

                if (document.RootElement.TryGetProperty("m", out var messages))
                {
                    foreach (var message in messages.EnumerateArray())
                    {
                        NotifyMessage(message);
                    }
                }

                timetoken = nextTimetoken;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                connected = false;
                failures++;
                var statusCode = e is SubscribeFailedException failed ? failed.StatusCode : 0;
                Log(PubnubLogLevel.Warning, $"Subscribe failed ({failures}): {e.Message}");
                NotifyStatus(new PNStatus
                {
                    Error = true,
                    Category = statusCode switch
                    {
                        400 => PNStatusCategory.PNBadRequestCategory,
                        403 => PNStatusCategory.PNAccessDeniedCategory,
                        0 => PNStatusCategory.PNNetworkIssuesCategory,
                        _ => PNStatusCategory.PNUnexpectedDisconnectCategory
                    },
                    StatusCode = statusCode,
                    Operation = PNOperationType.PNSubscribeOperation,
                    ErrorData = new PNErrorData(e.Message, e)
                });

                if (PNConfig.ReconnectionPolicy == PNReconnectionPolicy.NONE)
                {
                    return;
                }

                try
                {
                    await Task.Delay(LinearReconnectDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private async Task<(int StatusCode, JsonDocument Envelope)> SubscribeRequestAsync(string[] channels, string timetoken,
        CancellationToken cancellationToken)
    {
        var url = $"{BaseUrl}/v2/subscribe/{Uri.EscapeDataString(PNConfig.SubscribeKey)}/{ChannelsPath(channels)}/0" +
                  $"?tt={timetoken}&uuid={Uri.EscapeDataString(PNConfig.UserId.ToString())}&heartbeat={PNConfig.PresenceTimeout}";
        Log(PubnubLogLevel.Trace, $"Subscribe request: {url}");

        using var response = await _httpClient.GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new SubscribeFailedException((int)response.StatusCode, body);
        }

        return ((int)response.StatusCode, JsonDocument.Parse(body));
    }

    private void NotifyMessage(JsonElement envelope)
    {
        var payload = envelope.GetProperty("d");
        // PubNub's SDK deserializes a non-string message into an object. Here listeners always get
        // a string, even for a JSON object or array.
        var result = new PNMessageResult<object>
        {
            // A published string arrives as the string itself, anything else as its JSON text.
            Message = payload.ValueKind == JsonValueKind.String ? payload.GetString() : payload.GetRawText(),
            Channel = envelope.TryGetProperty("c", out var channel) ? channel.GetString() : null
        };

        ForEachListener(listener => listener.Message(this, result));
    }

    private void NotifyStatus(PNStatus status) => ForEachListener(listener => listener.Status(this, status));

    private void ForEachListener(Action<SubscribeCallbackExt> notify)
    {
        SubscribeCallbackExt[] listeners;
        lock (_listeners)
        {
            listeners = _listeners.ToArray();
        }

        foreach (var listener in listeners)
        {
            try
            {
                notify(listener);
            }
            catch (Exception e)
            {
                Log(PubnubLogLevel.Error, $"Listener failed: {e}");
            }
        }
    }

    private async Task LeaveAsync(string[] channels)
    {
        try
        {
            var url = $"{BaseUrl}/v2/presence/sub-key/{Uri.EscapeDataString(PNConfig.SubscribeKey)}/channel/{ChannelsPath(channels)}/leave" +
                      $"?uuid={Uri.EscapeDataString(PNConfig.UserId.ToString())}";
            using var response = await _httpClient.GetAsync(url);
            Log(PubnubLogLevel.Debug, $"Leave {ChannelsPath(channels)}: {(int)response.StatusCode}");
        }
        catch (Exception e)
        {
            Log(PubnubLogLevel.Warning, $"Leave failed: {e.Message}");
        }
    }

    private void Log(PubnubLogLevel level, string text)
    {
        if (_logger is null || level > PNConfig.LogLevel)
        {
            return;
        }

        switch (level)
        {
            case PubnubLogLevel.Error: _logger.Error(text); break;
            case PubnubLogLevel.Warning: _logger.Warn(text); break;
            case PubnubLogLevel.Info: _logger.Info(text); break;
            case PubnubLogLevel.Debug: _logger.Debug(text); break;
            default: _logger.Trace(text); break;
        }
    }

    private sealed class SubscribeFailedException(int statusCode, string body)
        : Exception($"Subscribe request failed with status {statusCode}: {body}")
    {
        public int StatusCode { get; } = statusCode;
    }
}
