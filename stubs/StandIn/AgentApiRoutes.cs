// Part of the stand-in servers (see Program.cs): the agent API routes that CyvaRio's AgentApi calls.
using System.Text.Json.Nodes;

namespace StandIn;

internal static class AgentApiRoutes
{
    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/api/agent/token", (JsonObject request) =>
        {
            state.Record("token", request);
            return Results.Json(new { token = state.IssueToken() });
        });

        app.MapGet("/api/agent/health", () => Results.Json(new { region = "local" }));

        var agent = app.MapGroup("/api/agent").AddEndpointFilter(async (context, next) =>
        {
            var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
            return state.IsTokenValid(authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : null)
                ? await next(context)
                : Results.Unauthorized();
        });

        agent.MapPost("/starting", (JsonObject request) =>
        {
            state.Record("starting", request);
            return Results.Json(state.SettingsReply(state.IssueToken()));
        });
        agent.MapPost("/stopping", (JsonObject request) =>
        {
            state.Record("stopping", request);
            return Results.Ok();
        });
        agent.MapGet("/sync", () =>
        {
            state.Record("sync", null);
            return Results.Json(state.SettingsReply(state.IssueToken()));
        });
        agent.MapPost("/commands/acknowledge", (JsonObject request) =>
        {
            state.Record("acknowledge", request);
            state.Acknowledge(request["commandIds"]!.AsArray().Select(id => (string)id));
            return Results.Ok();
        });
        agent.MapGet("/commands/pending", () =>
        {
            state.Record("pending", null);
            return Results.Json(new JsonObject { ["commands"] = state.PendingCommands });
        });
        agent.MapGet("/commands/pending/polling", () =>
        {
            state.Record("polling", null);
            return Results.Json(new JsonObject { ["commands"] = state.PendingCommands });
        });
        agent.MapPost("/pong", () =>
        {
            state.Record("pong", null);
            return Results.Ok();
        });
        agent.MapPost("/ping-request", () =>
        {
            state.Record("ping-request", null);
            return Results.Ok();
        });
        agent.MapPost("/trace", (JsonObject request) =>
        {
            state.Record("trace", request);
            return Results.Ok();
        });
    }
}
