/*
 * Wires the agent's services into the dependency-injection container. Almost all are singletons,
 * the health checks are transient, and the event handlers go through AddNotificationHandler so
 * each handler object is shared between its own interface and the notification interfaces it
 * implements. Apart from the two instances created inline, each singleton is built when first
 * resolved. A single-instance resolution returns the last registration of an interface, while
 * resolving IEnumerable returns every registration in order. The isCli flag picks the one hosted
 * service the host runs.
 */
using CyvaRio.Apis;
using CyvaRio.Cli;
using CyvaRio.Cli.HealthCheck;
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Commands.Execution.Package.Download;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Commands.Ordered;
using CyvaRio.Commands.Pending;
using CyvaRio.Commands.Receivers;
using CyvaRio.Commands.Receivers.Iot;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Commands.Receivers.Iot.Plumbing;
using CyvaRio.Commands.Receivers.Iot.Provisions;
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Commands.Recurring;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.DirectoryAbstraction;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.EnvironmentAbstraction;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.Hosting.LifetimeEventHandlers;
using CyvaRio.Infra.Network;
using CyvaRio.Infra.PackagesRuntime;
using CyvaRio.Infra.ProcessAbstraction;
using CyvaRio.Infra.Proxy;
using CyvaRio.Infra.Resources;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Infra.Serializers;
using CyvaRio.Infra.TaskAbstraction;
using CyvaRio.Infra.Time;
using CyvaRio.Infra.Zip;
using CyvaRio.Settings;
using CyvaRio.Settings.Repository;
using CyvaRio.Settings.Sync;
using CyvaRio.V1Agent;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Diagnostics.Logger;
using PubnubApi;
using Serilog.Core;

namespace CyvaRio;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the core of the agent; the platform registers its own implementations after it.
    /// The command line gets a hosted service that runs its verb, the service one that runs the
    /// agent.
    /// </summary>
    public static IServiceCollection AddAgent(this IServiceCollection services, string[] args, bool isCli = false)
    {
        // The argument object is created now, at registration, and shared as a singleton.
        services.AddSingleton<IAgentCommandLineArgs>(new AgentCommandLineArgs(args));
        services.AddSingleton<IAgentCommandLineProcessor, AgentCommandLineProcessor>();
        services.AddSingleton<IAgentCommandRunner, AgentCommandRunner>();
        // Transient health checks under one interface add up: each resolution of
        // IEnumerable<IHealthCheck> gives a new SettingsFileHealthCheck, ApiServerHealthCheck and
        // DotnetRunTimeHealthCheck.
        services.AddTransient<IHealthCheck, SettingsFileHealthCheck>();
        services.AddTransient<IHealthCheck, ApiServerHealthCheck>();
        services.AddTransient<IHealthCheck, DotnetRunTimeHealthCheck>();

        // This one LoggingLevelSwitch is what the logging configuration reads its minimum level
        // from, so changing its level changes what the file logging keeps.
        services.AddSingleton(new LoggingLevelSwitch());
        services.AddSingleton<IJsonifier, Jsonifier>();
        services.AddSingleton<ITimeProvider, SystemTimeProvider>();
        services.AddSingleton<IDelayProvider, DelayProvider>();
        services.AddSingleton<IStoppableTaskFactory, StoppableTaskFactory>();
        services.AddSingleton<IFile, FileWrap>();
        services.AddSingleton<IDirectory, DirectoryWrap>();
        services.AddSingleton<IFileRepositoryAccessor, FileRepositoryAccessor>();
        services.AddSingleton<IZip, ZipWrap>();
        services.AddSingleton<ICryptographer, SymmetricCryptographer>();
        services.AddSingleton<IV1AgentEncryption, V1AgentEncryption>();
        // With two ISha1Hash registrations, a single ISha1Hash resolves to HexadecimalSha1Hash,
        // the later one, and IEnumerable<ISha1Hash> gives both.
        services.AddSingleton<ISha1Hash, Base64Sha1Hash>();
        services.AddSingleton<ISha1Hash, HexadecimalSha1Hash>();
        services.AddSingleton<IEnvironmentVariableProvider, EnvironmentVariableProvider>();
        services.AddSingleton<IProxySettings, ProxySettings>();
        services.AddSingleton<IManifestResourceProvider, ManifestResourceProvider>();
        services.AddSingleton<IProcessService, ProcessService>();
        services.AddSingleton<INetworkChangeNotifier, NetworkChangeNotifier>();
        // As a singleton, ServiceRestartPolicy's semaphore serialises every caller in the process.
        services.AddSingleton<IServiceRestartPolicy, ServiceRestartPolicy>();
        services.AddSingleton<IPackagesRuntimeInstaller, PackagesRuntimeInstaller>();
        services.AddSingleton<IPackagesRuntimeManager, PackagesRuntimeManager>();
        services.AddSingleton<IEventAggregator, EventAggregator>();
        // StoppableTaskFactory takes its stopping token from this registration, which ties every
        // background loop to application shutdown.
        services.AddSingleton<IApplicationStoppingToken, ApplicationStoppingToken>();
        services.AddSingleton<IApplicationStoppingHandler, ApplicationStoppingHandler>();
        services.AddSingleton<IApplicationLifetimeObserver, ApplicationLifetimeObserver>();
        // The unnamed client and the PackageDownloader client keep HttpClient's default timeout of
        // 100 seconds. Only the agent API client is cut to 30 seconds.
        services.AddHttpClient();
        services.AddHttpClient(nameof(PackageDownloader));
        services.AddHttpClient(AgentApi.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<IAgentApi, AgentApi>();

        services.AddSingleton<IAgentSettings, AgentSettings>();
        services.AddSingleton<IAgentSettingsManager, AgentSettingsManager>();
        services.AddSingleton<IAgentSettingsRepository, AgentSettingsRepository>();
        services.AddSingleton<IInitialSettingsBuilder, InitialSettingsBuilder>();
        services.AddNotificationHandler<IAgentSettingsSyncService, AgentSettingsSyncService>();
        services.AddNotificationHandler<ISystemResumeDetector, SystemResumeDetector>();

        services.AddSingleton<IAgentCleanupManager, AgentCleanupManager>();
        services.AddSingleton<IPackageDownloadManager, PackageDownloadManager>();
        services.AddSingleton<IPackageDownloadMutexer, PackageDownloadMutexer>();
        services.AddSingleton<IPackageDownloadTracker, PackageDownloadTracker>();
        services.AddSingleton<IPackageDownloader, PackageDownloader>();
        services.AddSingleton<IPackageFileValidator, PackageFileValidator>();
        services.AddSingleton<IPackageVersionChecker, PackageVersionChecker>();
        services.AddSingleton<IPackageDeploymentManager, PackageDeploymentManager>();
        services.AddSingleton<IStagedPackageCache, StagedPackageCache>();
        services.AddSingleton<IPackageExecutionTracker, PackageExecutionTracker>();

        services.AddSingleton<ICommandParser, CommandParser>();
        services.AddNotificationHandler<ICommandSignatureVerifier, CommandSignatureVerifier>();
        services.AddSingleton<IReceivedCommandsHandler, ReceivedCommandsHandler>();
        services.AddNotificationHandler<IPendingCommandsService, PendingCommandsService>();
        services.AddSingleton<IReceiversPendingCommands, ReceiversPendingCommands>();
        services.AddSingleton<INoCommandsIntervalService, NoCommandsIntervalService>();
        services.AddSingleton<IOrderedCommandsRepository, OrderedCommandsRepository>();
        services.AddNotificationHandler<IOrderedCommandsService, OrderedCommandsService>();
        services.AddNotificationHandler<IRecurringCommandsRunner, RecurringCommandsRunner>();

        services.AddSingleton<IPubnubLogger, PubnubLog>();
        services.AddSingleton<IPubnubConnectionFactory, PubnubConnectionFactory>();
        // PubNubReceiver and IotReceiver both register as ICommandsReceiver, so
        // IEnumerable<ICommandsReceiver> yields both, while a single ICommandsReceiver resolves to
        // IotReceiver.
        services.AddNotificationHandler<ICommandsReceiver, PubNubReceiver>();

        services.AddSingleton<MqttClientFactory>();
        services.AddSingleton<IMqttNetLogger, MqttNetLogger>();
        services.AddSingleton<IMqttFactoryWrapper, MqttFactoryWrapper>();
        services.AddSingleton<IX509Certificate2, X509Certificate2Wrapper>();
        services.AddSingleton<IAgentToGlobalEnvironmentConverter, AgentToGlobalEnvironmentConverter>();
        services.AddSingleton<IIotPathResolver, IotPathResolver>();
        // IotProductionSettings and IotStageSettings both register as IIotSettings, and
        // IEnumerable<IIotSettings> returns both.
        services.AddSingleton<IIotSettings, IotProductionSettings>();
        services.AddSingleton<IIotSettings, IotStageSettings>();
        services.AddSingleton<IIotSettingsFactory, IotSettingsFactory>();
        services.AddSingleton<IIotRepository, IotRepository>();
        services.AddSingleton<IIotPauseGate, IotPauseGate>();
        services.AddSingleton<IIotPortSelector, IotPortSelector>();
        services.AddSingleton<IProvisionIntervalResolve, ProvisionIntervalResolve>();
        services.AddSingleton<ICertificateRejectionRestartHandler, NoOpCertificateRejectionRestartHandler>();
        services.AddSingleton<IIotProvision, IotProvision>();
        services.AddSingleton<IIotConnect, IotConnect>();
        services.AddNotificationHandler<IIotConnectionWatchdog, IotConnectionWatchdog>();
        services.AddNotificationHandler<ICommandsReceiver, IotReceiver>();

        services.AddSingleton<IAgent, Agent>();
        // Exactly one hosted service is added: CliService, which stops the application after its
        // verb, or AgentService, which runs the agent.
        if (isCli)
        {
            services.AddHostedService<CliService>();
        }
        else
        {
            services.AddHostedService<AgentService>();
        }

        return services;
    }

    /// <summary>
    /// One instance serves its interface and every IHandleNotification&lt;T&gt; it implements, so the
    /// event aggregator reaches the same object the rest of the agent uses.
    /// </summary>
    private static void AddNotificationHandler<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        // The concrete type is the single source of the instance, and every other registration
        // below forwards to it.
        services.AddSingleton<TImplementation>();
        // A plain AddSingleton<TService, TImplementation> would build a second, separate object,
        // so the handler told of an event would not be the object the rest of the agent calls.
        services.AddSingleton<TService>(serviceProvider => serviceProvider.GetRequiredService<TImplementation>());

        // GetInterfaces includes interfaces inherited through TService. RecurringCommandsRunner,
        // for example, gets three forwarding registrations, for AgentStartingEvent,
        // AgentSettingsUpdated and SystemResumedEvent, through IRecurringCommandsRunner.
        foreach (var handlerType in typeof(TImplementation).GetInterfaces()
                     .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IHandleNotification<>)))
        {
            // When several classes handle one event, each adds a registration for it, so resolving
            // all handlers of that event yields each of them.
            services.AddSingleton(handlerType, serviceProvider => serviceProvider.GetRequiredService<TImplementation>());
        }
    }
}
