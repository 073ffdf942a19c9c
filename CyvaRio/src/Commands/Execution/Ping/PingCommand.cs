/*
 * Answers a ping by awaiting the agent API's Pong call.
 */
using CyvaRio.Apis;
using CyvaRio.Commands.Execution.Handling;

namespace CyvaRio.Commands.Execution.Ping;

public class PingCommand(IAgentApi agentApi) : ICommand
{
    private readonly IAgentApi _agentApi = agentApi;

    public Guid Id { get; }

    public async ValueTask Execute()
    {
        await _agentApi.Pong();
    }
}
