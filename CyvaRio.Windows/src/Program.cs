/*
 * Entry point that picks service or command-line mode, depending on whether the Windows service
 * control manager started the process. It hands both host-builder factories to AgentHost, which
 * builds and runs the chosen host. Both builders clear the default logging providers so output
 * goes through Serilog, and both register the shared agent services before the Windows ones. They
 * differ in lifetime: the service host uses the custom Windows service lifetime, the CLI host the
 * console lifetime.
 */
using CyvaRio.Cli.Options;
using CyvaRio.Windows.PlatformImplementations.Infra.ServiceLifetime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace CyvaRio.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Program
{
    public static void Main(string[] args)
    {
        var runMode = WindowsServiceHelpers.IsWindowsService()
            ? AgentRunMode.Service
            : AgentRunMode.Cli;

        AgentHost.CreateHostBuilder(args, CreateCliHostBuilder, CreateServiceHostBuilder, runMode).Build().Run();
    }

    public static IHostBuilder CreateServiceHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .UseWindowsService(c =>
            {
                // Must match the name that WindowsAgentServiceController opens, since both refer
                // to the same installed service.
                c.ServiceName = "CyvaRio";
            })
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
            })
            .UseSerilog((_, serviceProvider, log) =>
            {
                log.AddAgentLogging(serviceProvider);
            }).ConfigureServices(services =>
            {
                // Registered after UseWindowsService has added its own lifetime, so this later
                // IHostLifetime registration is the one the host resolves.
                services.AddSingleton<IHostLifetime, CustomWindowsServiceLifetime>();
                services.AddAgent(args);
                services.AddWindowsImplementations();
            });
    }

    public static IHostBuilder CreateCliHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
            })
            .UseSerilog((_, serviceProvider, log) =>
            {
                log.AddCliLogging(serviceProvider);
            })
            .ConfigureServices(services =>
            {
                services.AddAgent(args, isCli: true);
                services.AddWindowsImplementations();
            }).UseConsoleLifetime();
    }
}
