/*
 * Fakes the agent API server. Each call records its name in Calls, acknowledgements and trace
 * templates go to their own queues, and answers come from what the test has set. Concurrent queues
 * let the agent's background tasks record calls while a test reads counts. Eventually gives tests
 * a bounded wait for conditions that background work makes true.
 */
using System.Collections.Concurrent;
using CyvaRio.Apis;
using CyvaRio.Commands.Models;
using CyvaRio.Infra.Communication;
using CyvaRio.Settings.Models;

namespace CyvaRio.Tests;

/// <summary>
/// Test double of the agent API server: answers from what the test sets and records each call.
/// </summary>
internal sealed class FakeAgentApi : IAgentApi
{
    public ConcurrentQueue<string> Calls { get; } = new();
    public ConcurrentQueue<Guid> Acknowledged { get; } = new();
    public ConcurrentQueue<string> Traces { get; } = new();
    public AgentSyncDataDto Settings { get; set; }
    /// <summary>
    /// Handed out on every PendingCommands and PendingCommandsPolling call without being consumed,
    /// so the same commands come back on each poll until the test clears the list.
    /// </summary>
    public List<CommandDto> PendingCommandsToHand { get; } = [];

    /// <summary>
    /// Counts recorded calls with exactly this name; tests pass nameof of the IAgentApi member.
    /// </summary>
    public int Count(string call) => Calls.Count(c => c == call);

    private Task<Response> Ok(string call)
    {
        Calls.Enqueue(call);
        return Task.FromResult<Response>(ResponseStatus.Ok);
    }

    public Task<Response<AgentSyncDataDto>> Starting()
    {
        Calls.Enqueue(nameof(Starting));
        // With no Settings set, Starting and Sync answer with a Timeout status instead of data.
        return Task.FromResult<Response<AgentSyncDataDto>>(Settings is null ? ResponseStatus.Timeout : Settings);
    }

    public Task<Response> Stopping() => Ok(nameof(Stopping));

    public Task<Response<AgentSyncDataDto>> Sync()
    {
        Calls.Enqueue(nameof(Sync));
        return Task.FromResult<Response<AgentSyncDataDto>>(Settings is null ? ResponseStatus.Timeout : Settings);
    }

    public Task<Response> AcknowledgeCommand(Guid commandId)
    {
        Acknowledged.Enqueue(commandId);
        return Ok(nameof(AcknowledgeCommand));
    }

    public Task<Response> Pong() => Ok(nameof(Pong));

    public Task<Response> RequestPing() => Ok(nameof(RequestPing));

    public string Host => "agent-api.production.example";

    public Task<Response<AgentPendingCommandsDto>> PendingCommands() => Pending(nameof(PendingCommands));

    public Task<Response<AgentPendingCommandsDto>> PendingCommandsPolling() => Pending(nameof(PendingCommandsPolling));

    private Task<Response<AgentPendingCommandsDto>> Pending(string call)
    {
        Calls.Enqueue(call);
        lock (PendingCommandsToHand)
        {
            // ToList copies the list, so a response already handed out does not change when the
            // test later edits PendingCommandsToHand.
            return Task.FromResult<Response<AgentPendingCommandsDto>>(new AgentPendingCommandsDto { Commands = PendingCommandsToHand.ToList() });
        }
    }

    public Task Trace(string messageTemplate, Dictionary<string, string> properties)
    {
        // Only the message template is kept; the properties are dropped.
        Traces.Enqueue(messageTemplate);
        return Task.CompletedTask;
    }

    public Task<string> GetAccountIdByAgentId(string agentId) => Task.FromResult<string>(null);

    public Task<Response<string>> HealthCheck() => Task.FromResult<Response<string>>("local");

    /// <summary>
    /// Always a server error, so this fake never supplies agent relations.
    /// </summary>
    public Task<Response<AgentRelationsDto>> GetAgentRelations() => Task.FromResult<Response<AgentRelationsDto>>(ResponseStatus.ServerError);
}

internal static class Eventually
{
    /// <summary>
    /// Checks the condition, then waits 50 ms between checks until it holds or the deadline has
    /// passed. Timing out returns false instead of throwing, so the caller asserts on it. The
    /// condition is always checked at least once.
    /// </summary>
    public static async Task<bool> True(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            await Task.Delay(50);
        }

        return true;
    }
}
