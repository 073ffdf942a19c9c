/*
 * Serilog WriteTo extensions. They register the agent web API sink filtered at the given minimum
 * level, and the console sink with no level filter of its own.
 */
using CyvaRio.Apis;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace CyvaRio.Infra.Logging;

public static class SinkExtensions
{
    public static LoggerConfiguration AgentWebApi(
        this LoggerSinkConfiguration loggerConfiguration,
        IAgentApi agentApi,
        LogEventLevel logLevel,
        IFormatProvider? formatProvider = null)
    {
        return loggerConfiguration.Sink(new AgentWebApiSink(formatProvider, agentApi), logLevel);
    }

    public static LoggerConfiguration Console(
        this LoggerSinkConfiguration loggerConfiguration)
    {
        return loggerConfiguration.Sink(new ConsoleSink());
    }
}
