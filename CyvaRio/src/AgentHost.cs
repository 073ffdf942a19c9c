using CyvaRio.Cli.Options;
using Microsoft.Extensions.Hosting;

namespace CyvaRio;

public static class AgentHost
{
    /// <summary>
    /// The service host when the process runs as the agent service, the command-line host otherwise.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args,
        Func<string[], IHostBuilder> cliHostBuilder,
        Func<string[], IHostBuilder> serviceHostBuilder,
        AgentRunMode runMode) =>
        runMode == AgentRunMode.Service ? serviceHostBuilder(args) : cliHostBuilder(args);
}
