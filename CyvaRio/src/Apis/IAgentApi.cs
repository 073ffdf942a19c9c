/*
 * Declares the agent's calls to a remote host: starting and stopping notices, sync, command
 * acknowledgement, pending-command fetches and polling, ping and pong, trace logging, a health
 * check and a relations lookup. Most calls return a Response wrapper, while Trace and
 * GetAccountIdByAgentId return plain tasks.
 */
using CyvaRio.Apis.Requests;
using CyvaRio.Apis.Responses;
using CyvaRio.Commands.Models;
using CyvaRio.Infra.Communication;
using CyvaRio.Settings.Models;

namespace CyvaRio.Apis;

public interface IAgentApi
{
    Task<Response<AgentSyncDataDto>> Starting();

    Task<Response> Stopping();

    Task<Response<AgentSyncDataDto>> Sync();

    Task<Response> AcknowledgeCommand(Guid commandId);

    Task<Response> Pong();

    Task<Response> RequestPing();

    string Host { get; }

    Task<Response<AgentPendingCommandsDto>> PendingCommands();
    Task<Response<AgentPendingCommandsDto>> PendingCommandsPolling();

    Task Trace(string messageTemplate, Dictionary<string, string> properties);

    Task<string> GetAccountIdByAgentId(string agentId);

    Task<Response<string>> HealthCheck();

    Task<Response<AgentRelationsDto>> GetAgentRelations();
}
