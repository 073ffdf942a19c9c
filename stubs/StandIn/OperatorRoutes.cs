// Part of the stand-in servers (see Program.cs): the routes an operator uses to read and change
// the stand-in's state.
using System.Text.Json.Nodes;

namespace StandIn;

internal static class OperatorRoutes
{
    public static void Map(WebApplication app, State state)
    {
        var operatorRoutes = app.MapGroup("/operator");
        operatorRoutes.MapGet("/settings", () => Results.Json(state.Settings));
        operatorRoutes.MapPut("/settings", (JsonObject changes) => Results.Json(state.ChangeSettings(changes)));
        operatorRoutes.MapGet("/record", () => Results.Json(state.RecordSnapshot));
        operatorRoutes.MapDelete("/record", () =>
        {
            state.ClearRecord();
            return Results.Ok();
        });
        operatorRoutes.MapGet("/commands", () => Results.Json(state.PendingCommands));
        operatorRoutes.MapPost("/commands", (JsonObject command) => Results.Json(state.QueueCommand(command)));
    }
}
