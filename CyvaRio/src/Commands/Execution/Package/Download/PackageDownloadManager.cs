/*
 * Brings a package's installed version in line with the version a command asks for. After cheap
 * argument checks it compares the installed version, then takes a per-package lock and compares
 * again. This way, concurrent callers for the same package download and deploy it only once. Bytes
 * come from the staged cache when possible; otherwise they come from the downloader and are
 * checksum-validated and cached. Download, validation and deployment failures are recorded with
 * the tracker, which makes non-GUI requests wait an hour before trying the same version again.
 */
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.Time;
using Microsoft.Extensions.Logging;
using System.IO;

namespace CyvaRio.Commands.Execution.Package.Download;

public class PackageDownloadManager : IPackageDownloadManager
{
    private readonly IPackageVersionChecker _packageVersionChecker;
    private readonly IPackageDownloadTracker _packageDownloadTracker;
    private readonly IPackageDownloadMutexer _packageDownloadMutexer;
    private readonly IPackageDownloader _packageDownloader;
    private readonly IPackageFileValidator _packageFileValidator;
    private readonly IPackageRunner _packageRunner;
    private readonly ILogger<PackageDownloadManager> _logger;
    private readonly ITimeProvider _timeProvider;
    private readonly IPackageDeploymentManager _packageDeploymentManager;
    private readonly IStagedPackageCache _stagedPackageCache;

    public PackageDownloadManager(
        IPackageVersionChecker packageVersionChecker,
        IPackageDownloadTracker packageDownloadTracker,
        IPackageDownloadMutexer packageDownloadMutexer,
        IPackageDownloader packageDownloader,
        IPackageFileValidator packageFileValidator,
        IPackageRunner packageRunner,
        ILogger<PackageDownloadManager> logger,
        ITimeProvider timeProvider,
        IPackageDeploymentManager packageDeploymentManager,
        IStagedPackageCache stagedPackageCache)
    {
        _packageVersionChecker = packageVersionChecker;
        _packageDownloadTracker = packageDownloadTracker;
        _packageDownloadMutexer = packageDownloadMutexer;
        _packageDownloader = packageDownloader;
        _packageFileValidator = packageFileValidator;
        _packageRunner = packageRunner;
        _logger = logger;
        _timeProvider = timeProvider;
        _packageDeploymentManager = packageDeploymentManager;
        _stagedPackageCache = stagedPackageCache;
    }

    public async ValueTask<bool> DownloadPackageIfNeeded(IPackageDownloadArguments package)
    {
        // Without an expected checksum the download could not be validated, so the request is
        // refused up front.
        if (string.IsNullOrEmpty(package.Checksum))
        {
            _logger.LogDebug("Package {Name} missing checksum", package.Name);
            return false;
        }

        if (package.Version is null)
        {
            _logger.LogInformation("Error reading command version, for package: {PackageName}", package.Name);
            return false;
        }

        var localPackageVersion = await _packageVersionChecker.ReadLocalVersion(package.Name, package.IsCrossPlatformPackage);
        // This is the fast path without the lock. Version equality compares components, so
        // installed 1.2 and required 1.2.0 differ (build -1 against 0) and trigger a download. A
        // null local version never equals the required one.
        if (localPackageVersion == package.Version)
        {
            return true;
        }

        try
        {
            await _packageDownloadMutexer.Lock(package.Name);
            // The version is read again under the lock, because another caller that held it may
            // have just deployed this version, leaving nothing to do.
            localPackageVersion = await _packageVersionChecker.ReadLocalVersion(package.Name, package.IsCrossPlatformPackage);
            if (localPackageVersion == package.Version)
            {
                return true;
            }

            if (localPackageVersion is null)
            {
                _logger.LogInformation("Package {Package} not present locally, downloading version {CommandVersion}", package.Name, package.Version);
            }
            else
            {
                _logger.LogInformation("Package {Package} local version {PackageVersion} does not match required version {CommandVersion}, downloading update", package.Name, localPackageVersion, package.Version);
            }

            // A failure recorded at 10:00 blocks a non-GUI request at 10:40 (40 min < 1 h) but not
            // one at 11:05. GUI requests skip this check entirely.
            if (!package.IsFromGui && IsLessThanAnHourSinceLastFailedDownload(package.Name, package.Version))
            {
                _logger.LogError("Command is not from gui and less then an hour passed since last failed download attempt, Package: {Package}", package.Name);
                return false;
            }

            // Prefer previously staged bytes to avoid a redundant re-download.
            var packageBytes = await _stagedPackageCache.TryGetValid(package);
            // Cached bytes are used as returned. Freshly downloaded ones are validated below
            // before they are cached or deployed.
            if (packageBytes == null)
            {
                var downloadResult = await _packageDownloader.DownloadPackage(package.DownloadUrl);
                if (!downloadResult.IsSuccess)
                {
                    // Recording the failure starts the one-hour wait for non-GUI requests of this
                    // version.
                    _packageDownloadTracker.SetFailed(package.Name, package.Version!);
                    return false;
                }

                if (!_packageFileValidator.IsValidPackageFile(downloadResult.Package, package))
                {
                    _packageDownloadTracker.SetFailed(package.Name, package.Version!);
                    return false;
                }

                // The bytes are saved only after the checksum passes, so this path never caches
                // bytes that failed validation.
                await SaveToStagedCache(package, downloadResult.Package);
                packageBytes = downloadResult.Package;
            }

            // These are stopped first, so nothing from the package is running when its live folder
            // is moved aside.
            await _packageRunner.StopRunningCommands(package.Name);
            await _packageRunner.StopRunningInnerPackageExecutables(package.Name);
            var deployed = await _packageDeploymentManager.Deploy(package.Name, package.IsCrossPlatformPackage, packageBytes);
            if (deployed)
            {
                // The cache entry is dropped only after success. On failure it is kept, so a later
                // attempt can deploy again without downloading.
                _stagedPackageCache.Remove(package);
            }
            else
            {
                _packageDownloadTracker.SetFailed(package.Name, package.Version!);
            }
            return deployed;
        }
        finally
        {
            // The lock is released on every path after it was requested, including the early
            // returns above.
            _packageDownloadMutexer.Release(package.Name);
        }
    }

    /// <summary>
    /// Persists the bytes to the staged cache. A cache write failure is non-fatal:
    /// the in-memory bytes still get used for deployment.
    /// </summary>
    private async ValueTask SaveToStagedCache(IPackageDownloadArguments package, byte[] packageBytes)
    {
        try
        {
            // Only IO and access errors are absorbed here. Any other exception from the cache
            // escapes and ends DownloadPackageIfNeeded.
            await _stagedPackageCache.Save(package, packageBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed to save staged package zip for {Package}, continuing with in-memory bytes", package.Name);
        }
    }

    private bool IsLessThanAnHourSinceLastFailedDownload(string packageName, Version version)
    {
        var failedTime = _packageDownloadTracker.GetFailed(packageName, version);
        // Subtracts the time the tracker recorded for this name and version from the current time
        // and compares the result with one hour.
        return _timeProvider.GetTime().Subtract(failedTime.Time) < TimeSpan.FromHours(1);
    }
}
