/*
 * Tests Mac platform pieces on their own: which executable launches a package, natively or through
 * the bundled dotnet, which arguments it gets, and how often certificate rejections may stop the
 * agent. Each test builds its object directly from services of a TestAgent.
 */
using CyvaRio.Apis;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Mac.PlatformImplementations.Commands.Execution.Package;
using CyvaRio.Mac.PlatformImplementations.Infra.Scheduling;
using CyvaRio.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog.Core;
using Serilog.Events;

namespace CyvaRio.Tests;

public class MacPlatformTests
{
    [Fact]
    public void PackageExecutableFactory_RunsNativePackagesThemselves_AndCrossPlatformOnesThroughTheBundledDotnet()
    {
        using var agent = new TestAgent();
        var fileLocations = agent.Get<IFileLocations>();
        var factory = new PackageExecutableFactory(fileLocations);

        // A native package runs its own executable; a cross-platform one runs the dotnet binary in
        // the bundled runtime folder.
        Assert.Equal(fileLocations.ExePath("Tool", false), factory.Create("Tool", false));
        Assert.Equal(Path.Combine(fileLocations.DotNetRuntime, "dotnet"), factory.Create("Tool", true));
    }

    [Fact]
    public async Task RunArgumentsFactory_GivesNativePackagesPositionalArguments_AndCrossPlatformOnesTheDllFirst()
    {
        using var agent = new TestAgent();
        var agentId = Guid.NewGuid();
        // Settings for the "qa" environment, whose API host the expected arguments contain.
        await TestPackages.WriteSettings(agent, agentId, "qa");
        var fileLocations = agent.Get<IFileLocations>();
        var factory = new RunArgumentsFactory(agent.Get<IAgentSettings>(), agent.Get<IAgentApi>(),
            new LoggingLevelSwitch(LogEventLevel.Debug), fileLocations);
        var commandId = Guid.NewGuid();

        // A native package gets positional values: agent id, command id, host, port 443 and a
        // fixed value, then the run arguments quoted as one value. A cross-platform package gets
        // the quoted dll path first, then named options with the log level from the switch, then
        // the run arguments unquoted.
        Assert.Equal($"{agentId} {commandId} agent-api.stage.example 443 PASSWORD_PLACEHOLDER \"-x 1\"",
            factory.Create(commandId, "Tool", "-x 1", false));
        Assert.Equal($"\"{fileLocations.ExePath("Tool", true)}\" --agent-id {agentId} --command-id {commandId} " +
                     "--host agent-api.stage.example --log-level Debug -x 1",
            factory.Create(commandId, "Tool", "-x 1", true));
    }

    [Fact]
    public async Task CertificateRejectionRestartHandler_StopsTheAgentOnlyWhileTheRestartPolicyAllows()
    {
        using var agent = new TestAgent();
        var lifetime = new CountingLifetime();
        var handler = new MacCertificateRejectionRestartHandler(agent.Get<IServiceRestartPolicy>(), lifetime,
            NullLogger<MacCertificateRejectionRestartHandler>.Instance);

        // Five rejections in a row; the restart policy lets only three of them stop the
        // application.
        for (var rejection = 0; rejection < 5; rejection++)
        {
            await ((ICertificateRejectionRestartHandler)handler).HandleCertificateRejectionAsync();
        }

        Assert.Equal(3, lifetime.Stops);
    }

    /// <summary>
    /// A lifetime whose tokens never cancel; it only counts StopApplication calls.
    /// </summary>
    private sealed class CountingLifetime : IHostApplicationLifetime
    {
        public int Stops { get; private set; }
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() => Stops++;
    }
}
