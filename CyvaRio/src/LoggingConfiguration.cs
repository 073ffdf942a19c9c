using System.Reflection;
using CyvaRio.Apis;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Logging;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CyvaRio;

public static class LoggingConfiguration
{
    /// <summary>
    /// The service logs to agent.txt and to the server. The agent API is resolved at the first log
    /// event: it needs loggers itself, so resolving it while the logger is built would be circular.
    /// </summary>
    public static LoggerConfiguration AddAgentLogging(this LoggerConfiguration loggerConfiguration, IServiceProvider serviceProvider) =>
        loggerConfiguration.AddFileLogging(serviceProvider, "agent.txt")
            .WriteTo.AgentWebApi(DeferredAgentApi.Create(serviceProvider), LogEventLevel.Information);

    /// <summary>
    /// The command line logs to cli.txt and to the console.
    /// </summary>
    public static LoggerConfiguration AddCliLogging(this LoggerConfiguration loggerConfiguration, IServiceProvider serviceProvider) =>
        loggerConfiguration.AddFileLogging(serviceProvider, "cli.txt")
            .WriteTo.Console();

    // The framework's own Information lines (hosting, each HTTP request) are left out.
    private static LoggerConfiguration AddFileLogging(this LoggerConfiguration loggerConfiguration,
        IServiceProvider serviceProvider, string fileName) =>
        loggerConfiguration
            .MinimumLevel.ControlledBy(serviceProvider.GetRequiredService<LoggingLevelSwitch>())
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .WriteTo.File(
                Path.Combine(serviceProvider.GetRequiredService<IFileLocations>().Logging, fileName),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1048576 * 5,
                rollOnFileSizeLimit: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7);

    /// <summary>
    /// Forwards every call to the agent API of the service provider, resolved on the first call.
    /// </summary>
    public class DeferredAgentApi : DispatchProxy
    {
        private Lazy<IAgentApi> _agentApi;

        public static IAgentApi Create(IServiceProvider serviceProvider)
        {
            var proxy = Create<IAgentApi, DeferredAgentApi>();
            ((DeferredAgentApi)(object)proxy)._agentApi = new(serviceProvider.GetRequiredService<IAgentApi>);
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args) => targetMethod.Invoke(_agentApi.Value, args);
    }
}
