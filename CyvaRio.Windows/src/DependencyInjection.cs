/*
 * Registers the Windows-specific implementations of the agent's platform abstractions in the
 * dependency-injection container. Both host builders in Program call it right after AddAgent, so
 * for any interface registered in both places, the registration here is the one resolved as a
 * single service, since the container resolves the last registration. Nearly every service is a
 * singleton, one instance shared for the life of the process. The machine identifier generator and
 * the legacy-settings health check are transient instead.
 */
using Microsoft.Extensions.DependencyInjection;
using CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;
using CyvaRio.Windows.PlatformImplementations.Infra.BasePath;
using CyvaRio.Windows.PlatformImplementations.Infra.Identity;
using CyvaRio.Windows.PlatformImplementations.Infra.Msi;
using CyvaRio.Windows.PlatformImplementations.Infra.Os;
using CyvaRio.Windows.PlatformImplementations.Infra.Scheduling;
using CyvaRio.Windows.PlatformImplementations.Infra.Service;
using CyvaRio.Windows.PlatformImplementations.Infra.Settings;
using CyvaRio.Windows.PlatformImplementations.Infra.Terminal;
using CyvaRio.Windows.PlatformImplementations.Infra.FileAbstraction;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Commands.Execution.Package.Download;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Cli.HealthCheck;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Os;
using CyvaRio.Infra.PackagesRuntime;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Infra.Service;
using CyvaRio.Infra.Terminal;
using CyvaRio.Infra.UniqueIdentifier;
using CyvaRio.V1Agent;
using CyvaRio.Settings.Recovery;

namespace CyvaRio.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("Windows")]
public static class DependencyInjection
{
    public static void AddWindowsImplementations(this IServiceCollection services)
    {
        services.AddSingleton<IFileLocations, FileLocations>();
        services.AddSingleton<IPackageCommandMapper, PackageCommandMapper>();
        services.AddSingleton<IOsTypeProvider, OsTypeProvider>();
        services.AddSingleton<IV1AgentSettingsManager, RegistryAgentSettingsManager>();
        services.AddSingleton<IBasePathProvider, BasePathProvider>();
        services.AddSingleton<IRunArgumentsFactory, RunArgumentsFactory>();
        services.AddSingleton<IPackageExecutableFactory, PackageExecutableFactory>();
        services.AddSingleton<ITerminalService, TerminalService>();
        services.AddSingleton<IPackagesRuntimeConfigurationProvider, PackagesRuntimeConfigurationProvider>();
        services.AddSingleton<IZipPasswordProvider, ZipPasswordProvider>();
        // Transient, so each resolution constructs a new generator instead of sharing one
        // instance.
        services.AddTransient<IUniqueMachineIdentifierGenerator, WindowsUniqueMachineIdentifierGenerator>();
        services.AddSingleton<IMsiProductCodeResolver, MsiProductCodeResolver>();
        services.AddSingleton<IPlatformScheduler, WindowsScheduler>();
        // Its constructor depends on the TerminalService registered above, which it uses to create
        // and run the scheduled task.
        services.AddSingleton<ICertificateRejectionRestartHandler, WindowsCertificateRejectionRestartHandler>();
        services.AddSingleton<IAgentServiceController, WindowsAgentServiceController>();
        services.AddSingleton<IAgentIdentityManager, WindowsAgentIdentityManager>();
        services.AddSingleton<IPackageRunner, WindowsPackageRunner>();
        services.AddSingleton<IFilePermissionsService, FilePermissionsService>();
        services.AddSingleton<IAgentSettingsRecovery, WindowsSettingsRecovery>();
        // Added with AddTransient rather than a TryAdd call, so it joins any other IHealthCheck
        // registrations, and resolving IEnumerable<IHealthCheck> yields all of them.
        services.AddTransient<IHealthCheck, LegacySettingsFileHealthCheck>();
    }
}
