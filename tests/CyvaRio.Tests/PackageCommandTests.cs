using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.FileAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Tests;

public class PackageCommandTests
{
    [Fact]
    public async Task PackageCommand_DownloadsChecksDeploysAndRunsThePackage()
    {
        var zip = TestPackages.MakeZip("TestPackage", "1.2.3");
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "TestPackage.zip"] = zip });
        using var agent = new TestAgent(configure: services =>
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost));
        var agentId = Guid.NewGuid();
        await TestPackages.WriteSettings(agent, agentId);

        var command = TestPackages.Command(agent, "TestPackage", "1.2.3", zip);
        await command.Execute();

        var packageFolder = Path.Combine(agent.Get<IFileLocations>().Packages, "TestPackage");
        var arguments = await TestPackages.WaitForFile(Path.Combine(packageFolder, "ran.txt"), TimeSpan.FromSeconds(10));
        Assert.Equal($"{agentId} {command.Id} agent-api.production.example 443 YOUR_ENVELOPE_ENCRYPTION_KEY hello", arguments?.Trim());
        Assert.Equal(1, packageHost.Requests);
    }

    [Fact]
    public async Task PackageCommand_WithWrongChecksum_IsNotDeployed()
    {
        var zip = TestPackages.MakeZip("BadPackage", "1.0.0");
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "BadPackage.zip"] = zip });
        using var agent = new TestAgent(configure: services =>
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost));
        await TestPackages.WriteSettings(agent, Guid.NewGuid());

        var command = TestPackages.Command(agent, "BadPackage", "1.0.0", zip);
        command.Checksum = TestPackages.HexSha1([1, 2, 3]);
        await command.Execute();

        Assert.False(Directory.Exists(Path.Combine(agent.Get<IFileLocations>().Packages, "BadPackage")));
        Assert.Empty(agent.Get<IPackageExecutionTracker>().GetExecutions("BadPackage"));
    }
}
