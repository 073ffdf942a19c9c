/*
 * The package mapper fills this command's properties. Execute first asks the download manager to
 * make this version available, passing the command itself as the download arguments. Only then
 * does it hand the name, arguments and platform flag to the package runner.
 */
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Execution.Package.Download;
using CyvaRio.Commands.Execution.Package.Run;

namespace CyvaRio.Commands.Execution.Package;

/// <summary>
/// Downloads the package when the local version differs from the command's, then runs it.
/// </summary>
public class PackageCommand : ICommand, IPackageDownloadArguments
{
    private readonly IPackageDownloadManager _packageDownloadManager;
    private readonly IPackageRunner _packageRunner;
    private readonly ILogger<PackageCommand> _logger;

    public PackageCommand(IPackageDownloadManager packageDownloadManager, IPackageRunner packageRunner, ILogger<PackageCommand> logger)
    {
        _packageDownloadManager = packageDownloadManager;
        _packageRunner = packageRunner;
        _logger = logger;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public Version Version { get; set; }
    public string DownloadUrl { get; set; }
    public string Checksum { get; set; }
    public string RunArguments { get; set; }
    public bool IsFromGui { get; set; }
    /// <summary>
    /// Passed to the runner, which then requires the packages runtime and builds the cross-platform
    /// executable and arguments.
    /// </summary>
    public bool IsCrossPlatformPackage { get; set; }

    public async ValueTask Execute()
    {
        // A false result ends the command with an error log, and the runner is never called.
        if (!await _packageDownloadManager.DownloadPackageIfNeeded(this))
        {
            _logger.LogError("Package {Package} version {Version} is not available, command {Id} is not run", Name, Version, Id);
            return;
        }

        await _packageRunner.Run(Id, Name, RunArguments, IsCrossPlatformPackage);
    }
}
