// Stand-in for the servers the CyvaRio agent talks to, which cannot be had here: the agent API
// server, PubNub's subscribe server, the IoT MQTT broker (MqttBroker.cs, on 8883) and the package
// download host. It keeps
// its state in the folder it is given, makes its own CA and a server certificate for the host
// names the agent uses, and signs the commands it hands out with its own key, whose public key it
// puts in the settings it serves. Operator routes (under /operator) read and change that state.
using System.Security.Cryptography.X509Certificates;
using StandIn;

var stateFolder = Path.GetFullPath(args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? "standin-state");
var state = new State(stateFolder);
var certificate = Certificates.LoadOrCreate(stateFolder);
if (args.Contains("--init"))
{
    // Only makes the state folder, the CA and the certificates (setup-host.sh installs the CA).
    return;
}

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhostHttps(certificate));
builder.Services.AddSingleton(state);

var broker = new MqttBroker(state, certificate);
await broker.Start();

var app = builder.Build();
AgentApiRoutes.Map(app, state);
OperatorRoutes.Map(app, state);
PubNubRoutes.Map(app, state);
// Body: the command's fields and "topic" (commands/<account>/<agent>, commands/<account> or commands).
app.MapPost("/operator/mqtt/publish", async (System.Text.Json.Nodes.JsonObject body) =>
{
    var topic = (string)body["topic"];
    body.Remove("topic");
    var command = state.SignCommand(body);
    await broker.Publish(topic, command);
    return Results.Json(command);
});
app.MapPost("/operator/mqtt/restart", async () =>
{
    await broker.Restart();
    return Results.Ok();
});
app.MapGet("/packages/{file}", (string file) =>
{
    var path = Path.Combine(state.DownloadsFolder, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
});

Console.WriteLine($"Stand-in state: {stateFolder}, CA: {Path.Combine(stateFolder, Certificates.CaFile)}");
await app.RunAsync();

internal static class KestrelExtensions
{
    public static void ListenLocalhostHttps(this Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions kestrel,
        X509Certificate2 certificate) =>
        kestrel.Listen(System.Net.IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
}
