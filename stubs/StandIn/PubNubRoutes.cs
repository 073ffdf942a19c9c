// Part of the stand-in servers (see Program.cs): PubNub's subscribe server, as the agent's PubNub SDK
// (stubs/PubnubApi) uses it. A subscribe with timetoken 0 answers at once with the current
// timetoken; a later one waits up to 280 seconds for messages published after its timetoken on one
// of its channels. The operator publishes commands, signed like the queued ones, and can stop and
// start this part.
using System.Text.Json.Nodes;

namespace StandIn;

internal static class PubNubRoutes
{
    private static readonly TimeSpan LongPoll = TimeSpan.FromSeconds(280);

    private static readonly object Lock = new();
    private static readonly List<(long Timetoken, string SubscribeKey, string Channel, JsonObject Message)> Messages = [];
    private static TaskCompletionSource _published = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static bool _stopped;
    private static long _lastTimetoken;

    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/v2/subscribe/{subscribeKey}/{channels}/0", async (string subscribeKey, string channels, long tt, string uuid,
            CancellationToken requestAborted) =>
        {
            var channelList = channels.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (IsStopped())
            {
                return Results.StatusCode(503);
            }

            if (tt == 0)
            {
                state.Record("pubnub-subscribe", new JsonObject { ["subscribeKey"] = subscribeKey, ["channels"] = channels, ["uuid"] = uuid });
                return Results.Json(Envelope(NewTimetoken(), []));
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
            timeout.CancelAfter(LongPoll);
            while (true)
            {
                Task published;
                lock (Lock)
                {
                    var messages = Messages.Where(m => m.Timetoken > tt && m.SubscribeKey == subscribeKey && channelList.Contains(m.Channel)).ToList();
                    if (messages.Count > 0)
                    {
                        return Results.Json(Envelope(messages.Max(m => m.Timetoken), messages));
                    }

                    if (_stopped)
                    {
                        return Results.StatusCode(503);
                    }

                    published = _published.Task;
                }

                try
                {
                    await published.WaitAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
                {
                    return Results.Json(Envelope(tt, []));
                }
            }
        });

        app.MapGet("/v2/presence/sub-key/{subscribeKey}/channel/{channels}/leave", (string subscribeKey, string channels, string uuid) =>
        {
            state.Record("pubnub-leave", new JsonObject { ["subscribeKey"] = subscribeKey, ["channels"] = channels, ["uuid"] = uuid });
            return Results.Json(new { status = 200, action = "leave" });
        });

        var operatorRoutes = app.MapGroup("/operator/pubnub");
        // Body: the command's fields and "channel"; the subscribe key is the one of the settings
        // unless "subscribeKey" is given.
        operatorRoutes.MapPost("/publish", (JsonObject body) =>
        {
            var channel = (string)body["channel"];
            var subscribeKey = (string)body["subscribeKey"] ?? (string)state.Settings["pubNubSubscribeKey"];
            body.Remove("channel");
            body.Remove("subscribeKey");
            var message = state.SignCommand(body);
            lock (Lock)
            {
                Messages.Add((NewTimetoken(), subscribeKey, channel, message));
                WakeSubscribers();
            }

            return Results.Json(message);
        });
        operatorRoutes.MapPost("/stop", () =>
        {
            lock (Lock)
            {
                _stopped = true;
                WakeSubscribers();
            }

            return Results.Ok();
        });
        operatorRoutes.MapPost("/start", () =>
        {
            lock (Lock)
            {
                _stopped = false;
            }

            return Results.Ok();
        });
    }

    private static bool IsStopped()
    {
        lock (Lock)
        {
            return _stopped;
        }
    }

    // Every waiting subscribe looks again at the messages and at whether this part is stopped.
    private static void WakeSubscribers() =>
        Interlocked.Exchange(ref _published, new(TaskCreationOptions.RunContinuationsAsynchronously)).SetResult();

    // Timetokens count 100-nanosecond steps since 1970, as PubNub's do.
    private static long NewTimetoken()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 10_000;
        long last, next;
        do
        {
            last = Interlocked.Read(ref _lastTimetoken);
            next = Math.Max(now, last + 1);
        } while (Interlocked.CompareExchange(ref _lastTimetoken, next, last) != last);

        return next;
    }

    private static JsonObject Envelope(long timetoken, IEnumerable<(long Timetoken, string SubscribeKey, string Channel, JsonObject Message)> messages) => new()
    {
        ["t"] = new JsonObject { ["t"] = timetoken.ToString(), ["r"] = 1 },
        ["m"] = new JsonArray(messages.Select(m => (JsonNode)new JsonObject
        {
            ["c"] = m.Channel,
            ["d"] = m.Message.DeepClone(),
            ["p"] = new JsonObject { ["t"] = m.Timetoken.ToString(), ["r"] = 1 }
        }).ToArray())
    };
}
