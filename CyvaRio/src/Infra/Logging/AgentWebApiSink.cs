/*
 * Serilog sink that sends each event's raw message template, with every property value turned into
 * a string, to the agent API's Trace call without waiting for it to finish.
 */
using CyvaRio.Apis;
using Serilog.Core;
using Serilog.Events;

namespace CyvaRio.Infra.Logging;

public class AgentWebApiSink(IFormatProvider? formatProvider, IAgentApi agentApi) : ILogEventSink
{
    private readonly IFormatProvider? _formatProvider = formatProvider;
    private readonly IAgentApi _agentApi = agentApi;

    public void Emit(LogEvent logEvent)
    {
        var properties = logEvent.Properties
            .ToDictionary(k => k.Key, v => v.Value.ToString());

        // Send in the background (fire-and-forget) so the calling thread is never blocked.
        _ = Task.Run(() => _agentApi.Trace(logEvent.MessageTemplate.Text, properties));
    }
}
