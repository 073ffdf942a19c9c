/*
 * Builds the program's real host for tests. AddAgent and the Windows registrations come first. The
 * later singleton registrations then win when a single service is resolved from Microsoft's
 * container, which replaces the parts that need Windows. The caller's configure callback runs
 * last, so it can override anything, as the PubNub tests do for the agent API and the proxy. Each
 * instance owns a temporary folder unless it is given one: Stop only disposes the host, so a new
 * TestAgent can reuse the folder, while Dispose also deletes it. Test parallelization is off for
 * the assembly, and ConsoleOutput swaps the process-wide Console.Out.
 */
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Service;
using CyvaRio.Infra.Terminal;
using CyvaRio.Settings.Recovery;
using CyvaRio.Settings.Repository;
using CyvaRio.V1Agent;
using CyvaRio.Windows;
using CyvaRio.Windows.PlatformImplementations.Infra.Msi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaRio.Tests;

/// <summary>
/// The program's own composition (AddAgent, then the Windows registrations) on Linux, with test
/// doubles for the platform interfaces that need Windows, in a temporary base folder.
/// </summary>
internal sealed class TestAgent : IDisposable
{
    public string BasePath { get; }
    public FakeV1Settings V1Settings { get; } = new();
    public FakeRecovery Recovery { get; } = new();
    public FakeServiceController ServiceController { get; } = new();
    public IHost Host { get; }
    public IServiceProvider Services => Host.Services;

    /// <param name="basePath">The folder of an earlier agent, to start again over what it left.</param>
    /// <param name="withLogging">Logs the way the service does, to its log file and the agent API.</param>
    public TestAgent(string[] args = null, bool isCli = true, Action<IServiceCollection> configure = null,
        string basePath = null, bool withLogging = false)
    {
        // CreateTempSubdirectory adds a random suffix to the prefix, so each agent started without
        // a basePath gets its own folder.
        BasePath = basePath ?? Directory.CreateTempSubdirectory("cyvario-").FullName;
        var hostBuilder = new HostBuilder();
        if (withLogging)
        {
            // Serilog's configuration callback receives the built service provider, so the agent's
            // logging setup can resolve services from it.
            hostBuilder.UseSerilog((_, serviceProvider, log) => log.AddAgentLogging(serviceProvider));
        }

        Host = hostBuilder.ConfigureServices(services =>
        {
            services.AddLogging();
            // args defaults to an empty array, so AddAgent never receives null.
            services.AddAgent(args ?? [], isCli);
            services.AddWindowsImplementations();
            // Registered after the program's own services, so these are the instances
            // GetRequiredService returns.
            services.AddSingleton<IBasePathProvider>(new FixedBasePath(BasePath));
            services.AddSingleton<IFilePermissionsService, ChmodPermissions>();
            services.AddSingleton<ITerminalService, ShellTerminal>();
            services.AddSingleton<IV1AgentSettingsManager>(V1Settings);
            services.AddSingleton<IAgentSettingsRecovery>(Recovery);
            services.AddSingleton<IAgentServiceController>(ServiceController);
            services.AddSingleton<IMsiProductCodeResolver, NoMsiProduct>();
            // Runs last, so a test's registrations override everything above.
            configure?.Invoke(services);
        }).Build();
    }

    /// <summary>
    /// Throws when T is not registered, so a missing registration fails the test immediately.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// Disposes the agent; its folder stays for an agent started again over it.
    /// </summary>
    public void Stop() => Host.Dispose();

    public void Dispose()
    {
        Host.Dispose();
        // A package the test started may still be writing into the folder.
        for (var attempt = 0; Directory.Exists(BasePath) && attempt < 10; attempt++)
        {
            try
            {
                Directory.Delete(BasePath, true);
            }
            catch (IOException)
            {
                // Waits 200 ms before the next of up to ten attempts, about two seconds in all. If
                // the folder still exists after the last attempt, Dispose returns without
                // throwing. Exceptions other than IOException propagate.
                Thread.Sleep(200);
            }
        }
    }

    private sealed class FixedBasePath(string basePath) : IBasePathProvider
    {
        public string BasePath => basePath;
    }

    private sealed class ChmodPermissions : IFilePermissionsService
    {
        /// <summary>
        /// Write-permission changes are not applied, so files keep the mode the test process
        /// created them with.
        /// </summary>
        public Task MakeFileWritable(string filePath) => Task.CompletedTask;

        public Task RestrictWriteToSystemUser(string filePath, bool setReadOnly = false) => Task.CompletedTask;

        public Task<bool> EnsureExecutable(string filePath)
        {
            if (!File.Exists(filePath))
                return Task.FromResult(false);
            // Adds the owner's execute bit to the existing mode so a package's shell-script exe
            // can run. A missing file returns false and changes nothing.
            File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute);
            return Task.FromResult(true);
        }
    }

    private sealed class ShellTerminal : TerminalServiceBase
    {
        public override string FileName => "/bin/sh";
        /// <summary>
        /// Commands run through /bin/sh -c, with the command placed at {0} inside the double
        /// quotes.
        /// </summary>
        public override string ArgumentsFormat => "-c \"{0}\"";
    }

    private sealed class NoMsiProduct : IMsiProductCodeResolver
    {
        public bool TryResolveCyvaRioProductCode(out string productCode)
        {
            productCode = null;
            // Always reports that no installed product code was found.
            return false;
        }
    }
}

/// <summary>
/// Holds V1 settings in memory. Settings can be set directly, and after DeleteSettings,
/// ReadSettings returns null.
/// </summary>
internal sealed class FakeV1Settings : IV1AgentSettingsManager
{
    public V1AgentSettings Settings { get; set; }

    public ValueTask Initialize(V1AgentSettings v1AgentSettings)
    {
        Settings = v1AgentSettings;
        return ValueTask.CompletedTask;
    }

    public ValueTask<V1AgentSettings> ReadSettings() => ValueTask.FromResult(Settings);

    public void DeleteSettings() => Settings = null;
}

internal sealed class FakeRecovery : IAgentSettingsRecovery
{
    public AgentRecoveredSettingsDto Settings { get; set; }

    public AgentRecoveredSettingsDto ReadRecoverySettings() => Settings;

    /// <summary>
    /// Copies six identifying fields into a new object, so later changes to the argument are not
    /// seen. deleteExisting has no effect because each write replaces Settings.
    /// </summary>
    public void WriteRecoverySettings(AgentSettingsDto settings, bool deleteExisting = false) =>
        Settings = new AgentRecoveredSettingsDto
        {
            AccountId = settings.AccountId,
            AgentId = settings.AgentId,
            AccountAgentInstallationId = settings.AccountAgentInstallationId,
            Environment = settings.Environment,
            CustomerId = settings.CustomerId,
            FolderId = settings.FolderId
        };
}

internal sealed class FakeServiceController : IAgentServiceController
{
    /// <summary>
    /// Records the calls' names in order, for example restart or stop followed by start, so tests
    /// can compare sequences.
    /// </summary>
    public List<string> Calls { get; } = [];

    public Task RestartAsync() => Record("restart");

    public Task StopAsync() => Record("stop");

    public Task StartAsync() => Record("start");

    private Task Record(string call)
    {
        Calls.Add(call);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Captures what a call writes to the console.
/// </summary>
internal static class ConsoleOutput
{
    public static async Task<(T Result, string Output)> Capture<T>(Func<Task<T>> action)
    {
        // Console.Out is process-wide, so the original writer is restored in finally even when the
        // action throws. The captured text is read only after the awaited action has finished.
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            return (await action(), writer.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }
}
