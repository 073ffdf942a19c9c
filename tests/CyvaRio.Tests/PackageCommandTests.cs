/*
 * Tests the package command: download through a fake host, checksum check, deployment into the
 * packages folder, and running the package. Each test gives the agent's "PackageDownloader"
 * HttpClient a PackageHost as primary handler, so downloads are served from memory and counted.
 * TestPackages builds the zips, and commands whose checksum matches them. LockableFolders makes
 * one folder move fail as if a file were in use, and StalledHost makes a request hang until it is
 * cancelled.
 */
using CyvaRio.Commands.Execution.Package.Download;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.DirectoryAbstraction;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.PackagesRuntime;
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

        // The checksum is taken from this zip, so the download passes verification.
        var command = TestPackages.Command(agent, "TestPackage", "1.2.3", zip);
        await command.Execute();

        var packageFolder = Path.Combine(agent.Get<IFileLocations>().Packages, "TestPackage");
        // Waits up to ten seconds for ran.txt in the package folder. Its content must be agent id,
        // command id, API host, port 443, a fixed value, then the run arguments.
        var arguments = await TestPackages.WaitForFile(Path.Combine(packageFolder, "ran.txt"), TimeSpan.FromSeconds(10));
        Assert.Equal($"{agentId} {command.Id} agent-api.production.example 443 YOUR_ENVELOPE_ENCRYPTION_KEY hello", arguments?.Trim());
        // One command, one download.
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
        // A checksum of other bytes, so verification of the downloaded zip fails.
        command.Checksum = TestPackages.HexSha1([1, 2, 3]);
        await command.Execute();

        // After the failed check there is no package folder and no recorded execution.
        Assert.False(Directory.Exists(Path.Combine(agent.Get<IFileLocations>().Packages, "BadPackage")));
        Assert.Empty(agent.Get<IPackageExecutionTracker>().GetExecutions("BadPackage"));
    }

    [Fact]
    public async Task NewVersion_ThatCannotBeMovedIntoPlace_LeavesThePreviousVersionDeployed()
    {
        var previous = TestPackages.MakeZip("Locked", "1.0.0");
        var next = TestPackages.MakeZip("Locked", "2.0.0");
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "Locked.zip"] = previous });
        // Passes every folder operation to the real one, except a move of LockedFolder.
        var directory = new LockableFolders();
        using var agent = new TestAgent(configure: services =>
        {
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost);
            services.AddSingleton<IDirectory>(directory);
        });
        await TestPackages.WriteSettings(agent, Guid.NewGuid());
        // Deploys 1.0.0 normally before any folder is locked.
        await TestPackages.Command(agent, "Locked", "1.0.0", previous).Execute();

        // A file of the staged package is in use, so it cannot be moved into place.
        directory.LockedFolder = Path.Combine(agent.Get<IFileLocations>().PackagesStaging, "Locked");
        var staged = TestPackages.Command(agent, "Locked", "2.0.0", next);
        // Stages the 2.0.0 zip in the cache; the host itself only serves the 1.0.0 zip.
        await agent.Get<IStagedPackageCache>().Save(staged, next);
        await staged.Execute();

        // The 1.0.0 ini is still in the packages folder, so the failed move left the previous
        // deployment in place.
        Assert.Equal("version=1.0.0", File.ReadAllText(Path.Combine(agent.Get<IFileLocations>().Packages, "Locked", "Locked.ini")));
    }

    [Fact]
    public void Agent_StoppedWhileThePackagesRuntimeIsBeingInstalled_ShutsDown()
    {
        // The default named HttpClient gets StalledHost, so requests through it never get an
        // answer.
        var agent = new TestAgent(configure: services =>
            services.AddHttpClient(Microsoft.Extensions.Options.Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => new StalledHost()));

        // Expected to report false while the download hangs.
        Assert.False(agent.Get<IPackagesRuntimeManager>().TryEnsureInstalledLatestDotNetRuntime());

        // The test only passes if Dispose returns while the install is still waiting.
        agent.Dispose();
    }

    [Fact]
    public async Task PackageCommand_ForAVersionAlreadyDeployed_IsNotDownloadedAgain()
    {
        var zip = TestPackages.MakeZip("Again", "1.0.0");
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "Again.zip"] = zip });
        using var agent = new TestAgent(configure: services =>
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost));
        await TestPackages.WriteSettings(agent, Guid.NewGuid());

        await TestPackages.Command(agent, "Again", "1.0.0", zip).Execute();
        // Same version as the one already deployed, but with different run arguments.
        var second = TestPackages.Command(agent, "Again", "1.0.0", zip);
        second.RunArguments = "second";
        await second.Execute();

        var ran = await TestPackages.WaitForFile(Path.Combine(agent.Get<IFileLocations>().Packages, "Again", "ran.txt"), TimeSpan.FromSeconds(10));
        // ran.txt may still hold the first run's arguments, so the test polls until it contains
        // "second". The first read is used as the failure message.
        Assert.True(await Eventually.True(() => File.ReadAllText(Path.Combine(agent.Get<IFileLocations>().Packages, "Again", "ran.txt")).Contains("second")), ran);
        // Still one request, so the second run reused the deployed version.
        Assert.Equal(1, packageHost.Requests);
    }

    [Fact]
    public async Task StagedZip_IsDeployedWithoutADownloadWhileItIsValid_AndReplacedByADownloadWhenNot()
    {
        var zip = TestPackages.MakeZip("Staged", "1.0.0");
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "Staged.zip"] = zip });
        using var agent = new TestAgent(configure: services =>
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost));
        await TestPackages.WriteSettings(agent, Guid.NewGuid());
        var cache = agent.Get<IStagedPackageCache>();

        var staged = TestPackages.Command(agent, "Staged", "1.0.0", zip);
        // Stores the zip as the staged package for this command before it executes.
        await cache.Save(staged, zip);
        await staged.Execute();

        // Deployed from the staged zip, with no download.
        Assert.Equal(0, packageHost.Requests);
        Assert.True(File.Exists(Path.Combine(agent.Get<IFileLocations>().Packages, "Staged", "Staged.exe")));
        // The staged entry is gone once it has been used.
        Assert.Null(await cache.TryGetValid(staged));

        var corrupted = TestPackages.Command(agent, "Staged", "1.0.1", zip);
        // Staged bytes that do not match the command's checksum are not returned as valid, so
        // executing downloads the zip instead.
        await cache.Save(corrupted, [1, 2, 3]);
        Assert.Null(await cache.TryGetValid(corrupted));
        await corrupted.Execute();

        Assert.Equal(1, packageHost.Requests);
    }

    [Fact]
    public async Task FailedDownload_IsNotRetriedWithinAnHour_UnlessTheCommandComesFromTheServer()
    {
        // The host has no packages, so no download can succeed; the five-second client timeout
        // bounds each attempt.
        var packageHost = new PackageHost(new());
        using var agent = new TestAgent(configure: services =>
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost)
                .ConfigureHttpClient(client => client.Timeout = TimeSpan.FromSeconds(5)));
        await TestPackages.WriteSettings(agent, Guid.NewGuid());
        var zip = TestPackages.MakeZip("Missing", "1.0.0");

        var recurring = TestPackages.Command(agent, "Missing", "1.0.0", zip);
        // With IsFromGui false, the failed download is not tried again: the second Execute makes
        // no request.
        recurring.IsFromGui = false;
        await recurring.Execute();
        var attempts = packageHost.Requests;
        await recurring.Execute();
        Assert.Equal(attempts, packageHost.Requests);

        // A command keeping TestPackages' default IsFromGui downloads again despite the recent
        // failure.
        await TestPackages.Command(agent, "Missing", "1.0.0", zip).Execute();
        Assert.True(packageHost.Requests > attempts);
    }
}

/// <summary>
/// The agent's folders, but moving LockedFolder fails the way it does while a file in it is in use.
/// </summary>
internal sealed class LockableFolders : IDirectory
{
    private readonly DirectoryWrap _directory = new();

    public string LockedFolder { get; set; }

    public bool Exists(string path) => _directory.Exists(path);

    public void CreateDirectory(string path) => _directory.CreateDirectory(path);

    public void Delete(string path, bool recursive) => _directory.Delete(path, recursive);

    public string[] GetDirectories(string path) => _directory.GetDirectories(path);

    /// <summary>
    /// The exception is raised only when the source path equals LockedFolder exactly, by ordinal
    /// string comparison; every other move goes to DirectoryWrap.
    /// </summary>
    public void Move(string sourceDirName, string destDirName)
    {
        if (sourceDirName == LockedFolder)
            throw new IOException("The process cannot access the file because it is being used by another process.");
        _directory.Move(sourceDirName, destDirName);
    }
}

/// <summary>
/// A download host that never answers.
/// </summary>
internal sealed class StalledHost : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Waits until the request is cancelled. Task.Delay then throws an
        // OperationCanceledException, so a response is never returned.
        await Task.Delay(Timeout.Infinite, cancellationToken);
        return null;
    }
}
