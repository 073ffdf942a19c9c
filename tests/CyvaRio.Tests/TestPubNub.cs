/*
 * Two local servers make up the test's PubNub network path. TestPubNub answers subscribe and leave
 * requests over HTTPS on a loopback port. TestProxy accepts CONNECT requests, records each
 * requested host:port, and tunnels every connection to that one port. So whichever origin the
 * client picks, its traffic reaches TestPubNub, and the proxy's Targets show which origin was
 * chosen. Published messages wait in a queue until a long-poll subscribe for the same key and a
 * listed channel takes them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CyvaRio.Tests;

/// <summary>
/// A local PubNub subscribe server for the PubNub SDK stand-in, reached through TestProxy: a
/// subscribe with timetoken 0 answers at once, a later one with the messages published for its key
/// and channels, or with none after a second.
/// </summary>
internal sealed class TestPubNub : IAsyncDisposable
{
    private readonly WebApplication _server;
    private readonly ConcurrentQueue<(string Key, string Channel, string Message)> _messages = new();

    public int Port { get; } = TestBroker.FreePort();
    public ConcurrentQueue<(string Key, string Channels)> Subscribes { get; } = new();
    public ConcurrentQueue<string> Leaves { get; } = new();
    public bool Failing { get; set; }

    public TestPubNub()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, Port, listen => listen.UseHttps(TestCertificates.Localhost)));
        _server = builder.Build();
        // tt is bound from the query string.
        _server.MapGet("/v2/subscribe/{key}/{channels}/0", async (string key, string channels, long tt) =>
        {
            // Checked first, so both initial and long-poll subscribes get a 500 while Failing is
            // set.
            if (Failing)
                return Results.StatusCode(500);
            // Only a subscribe with timetoken 0 is recorded. It is answered at once with timetoken
            // 1 and no messages, and the client's next request then waits for messages.
            if (tt == 0)
            {
                Subscribes.Enqueue((key, channels));
                return Results.Text("""{"t":{"t":"1","r":1},"m":[]}""", "application/json");
            }

            // Checks up to 20 times, 50 ms apart, about one second in all, before sending an empty
            // reply.
            for (var wait = 0; wait < 20; wait++)
            {
                // Only the head of the queue is examined, so a message for another key or channel
                // holds back later ones until a matching subscribe takes it.
                if (_messages.TryPeek(out var message) && message.Key == key && channels.Split(',').Contains(message.Channel))
                {
                    _messages.TryDequeue(out _);
                    // The timetoken advances by one: a request at tt=1 gets t=2. The stored JSON
                    // is embedded verbatim as the message data.
                    return Results.Text($$"""{"t":{"t":"{{tt + 1}}","r":1},"m":[{"c":"{{message.Channel}}","d":{{message.Message}}}]}""", "application/json");
                }

                await Task.Delay(50);
            }

            // An empty reply keeps the same timetoken, so the next poll starts where this one did.
            return Results.Text($$"""{"t":{"t":"{{tt}}","r":1},"m":[]}""", "application/json");
        });
        _server.MapGet("/v2/presence/sub-key/{key}/channel/{channels}/leave", (string key) =>
        {
            // Only the key is recorded, not the channels that were left.
            Leaves.Enqueue(key);
            return Results.Ok();
        });
    }

    public Task Start() => _server.StartAsync();

    /// <summary>
    /// Serialized when published, so the subscribe reply can embed the message text directly.
    /// </summary>
    public void Publish(string key, string channel, object message) => _messages.Enqueue((key, channel, JsonSerializer.Serialize(message)));

    public async ValueTask DisposeAsync() => await _server.DisposeAsync();
}

/// <summary>
/// An HTTP CONNECT proxy that records the hosts asked for and takes every tunnel to one local port.
/// </summary>
internal sealed class TestProxy : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a port, and Port reads it once the constructor has started the
    /// listener.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly int _targetPort;

    public ConcurrentQueue<string> Targets { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public TestProxy(int targetPort)
    {
        _targetPort = targetPort;
        _listener.Start();
        // The accept loop runs for the proxy's lifetime and ends when Dispose stops the listener,
        // which makes the pending accept throw.
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                return;
            }

            // Each connection gets its own task, so the loop keeps accepting while tunnels are
            // open.
            _ = Task.Run(() => TunnelAsync(client));
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new StringBuilder();
            var buffer = new byte[1];
            // Reads one byte at a time so nothing after the blank line is consumed; those bytes
            // belong to the client's TLS handshake and must reach the target.
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) == 1)
                head.Append((char)buffer[0]);

            // For "CONNECT ps.pndsn.com:443 HTTP/1.1", the second space-separated token,
            // ps.pndsn.com:443, is recorded. The host plays no other part.
            Targets.Enqueue(head.ToString().Split(' ')[1]);
            using var target = new TcpClient();
            await target.ConnectAsync(IPAddress.Loopback, _targetPort);
            // Sent only after the target connection is open, so the client's TLS starts against a
            // listening server.
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            var targetStream = target.GetStream();
            // Returns once either direction finishes. Disposing then closes both sockets, which
            // ends the other copy.
            await Task.WhenAny(stream.CopyToAsync(targetStream), targetStream.CopyToAsync(stream));
        }
    }

    public void Dispose() => _listener.Stop();
}
