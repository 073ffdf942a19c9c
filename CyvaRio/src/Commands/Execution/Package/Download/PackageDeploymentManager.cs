/*
 * Installs a package archive through a staging area, so the live folder is replaced only once a
 * complete, runnable copy exists. Deploy unzips the bytes under the staging root and checks the
 * staged executable. DeployPackage then moves the live folder aside as a backup, moves the staged
 * folder into the live path, and restores the backup if that move fails. The unzip and the backup
 * and deploy moves share one retry pipeline that retries only IOException. Cleanup of the staging
 * and backup folders is best-effort, so it never turns a result into an exception.
 */
using CyvaRio.Infra.DirectoryAbstraction;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.ProcessAbstraction;
using CyvaRio.Infra.Zip;
using Microsoft.Extensions.Logging;
using Polly;
using System.IO;

namespace CyvaRio.Commands.Execution.Package.Download;

public class PackageDeploymentManager : IPackageDeploymentManager
{
    private readonly IFileLocations _fileLocations;
    private readonly IZip _zip;
    private readonly IZipPasswordProvider _passwordProvider;
    private readonly IApplicationStoppingToken _applicationStoppingToken;
    private readonly IDirectory _directory;
    private readonly IFilePermissionsService _filePermissionsService;
    private readonly IProcessService _processService;
    private readonly ILogger<PackageDeploymentManager> _logger;
    /// <summary>
    /// With a 200 ms base and exponential backoff, the waits between attempts are 200, 400 and 800
    /// ms. An operation therefore gets four attempts over about 1.4 s before its IOException
    /// escapes. Any other exception type passes through on the first attempt.
    /// </summary>
    private readonly ResiliencePipeline _retryPipeline;

    public PackageDeploymentManager(
        IFileLocations fileLocations,
        IZip zip,
        IZipPasswordProvider passwordProvider,
        IApplicationStoppingToken applicationStoppingToken,
        IDirectory directory,
        IFilePermissionsService filePermissionsService,
        IProcessService processService,
        ILogger<PackageDeploymentManager> logger)
    {
        _fileLocations = fileLocations;
        _zip = zip;
        _passwordProvider = passwordProvider;
        _applicationStoppingToken = applicationStoppingToken;
        _directory = directory;
        _filePermissionsService = filePermissionsService;
        _processService = processService;
        _logger = logger;

        // Create retry pipeline for directory operations (file locking recovery)
        _retryPipeline = new ResiliencePipelineBuilder()
            .AddRetry(new Polly.Retry.RetryStrategyOptions
            {
                ShouldHandle = new PredicateBuilder().Handle<IOException>(),
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromMilliseconds(200),
                BackoffType = DelayBackoffType.Exponential,
                OnRetry = args =>
                {
                    _logger.LogWarning(
                        "Retry attempt {AttemptNumber} for directory operation. Exception: {Exception}",
                        args.AttemptNumber, args.Outcome.Exception?.Message);
                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    public async ValueTask<bool> Deploy(string packageName, bool isCrossPlatformPackage, byte[] package)
    {
        _logger.LogDebug("Deploying package {PackageName}", packageName);
        
        // Ensure staging directory exists
        if (!_directory.Exists(_fileLocations.PackagesStaging))
        {
            _directory.CreateDirectory(_fileLocations.PackagesStaging);
        }
        
        // With packageName "foo", these give <Packages>/foo, <PackagesStaging>/foo and
        // <PackagesStaging>/foo.backup, so the backup lives under staging and not next to the live
        // folder.
        var livePackagePath = Path.Combine(_fileLocations.Packages, packageName);
        var stagingPackagePath = Path.Combine(_fileLocations.PackagesStaging, packageName);
        var backupPath = Path.Combine(_fileLocations.PackagesStaging, packageName + ".backup");
        
        // Leftovers from an earlier attempt are removed first, so the staged folder holds only
        // what this archive extracts.
        CleanupFolder(stagingPackagePath);
        // The archive is extracted into the staging root, not into stagingPackagePath. The later
        // steps expect the extraction to have produced the folder named after the package there.
        if (!UnzipPackage(package, isCrossPlatformPackage, _fileLocations.PackagesStaging))
        {
            return false;
        }

        // This is checked before the live folder is touched, so a package whose executable cannot
        // be made runnable leaves the installed version in place.
        if (!await EnsureStagedPackageIsExecutable(packageName, isCrossPlatformPackage))
        {
            CleanupFolder(stagingPackagePath);
            return false;
        }

        return DeployPackage(stagingPackagePath, livePackagePath, backupPath);
    }

    private async ValueTask<bool> EnsureStagedPackageIsExecutable(string packageName, bool isCrossPlatformPackage)
    {
        // Passing the staging root makes ExePath resolve the executable inside the staged copy
        // rather than the live one.
        var stagedExePath = _fileLocations.ExePath(_fileLocations.PackagesStaging, packageName, isCrossPlatformPackage);
        if (await _filePermissionsService.EnsureExecutable(stagedExePath))
        {
            return true;
        }

        _logger.LogError(
            "Not deploying package {PackageName}, the staged executable is not runnable: {ExePath}",
            packageName, stagedExePath);
        return false;
    }

    /// <summary>
    /// Every failure path returns false without throwing. It returns true only after the staged
    /// folder has been moved into the live path.
    /// </summary>
    private bool DeployPackage(string stagingPackagePath, string livePackagePath, string backupPath)
    {
        // First, try to clean up any existing backup
        CleanupFolder(backupPath);
        
        // Move current package to backup if it exists, with retry for transient lock
        try
        {
            // Any backup left by an earlier run has just been deleted, so this move has a free
            // destination. A missing live folder is not an error, because MoveToBackup then does
            // nothing.
            MoveToBackup(livePackagePath, backupPath);
        }
        catch (IOException ex)
        {
            // An IOException that outlasted the pipeline's retries gets one more chance after
            // processes running from the live folder are stopped. If that also fails, the staged
            // copy is discarded and the live package stays where it was.
            if (!TryForceStopAndRetryBackup(ex, livePackagePath, backupPath))
            {
                CleanupFolder(stagingPackagePath);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Failures other than IOException are not retried; this includes cancellation when the
            // application is stopping.
            _logger.LogError(ex, "Failed to create backup of existing package at {BackupPath}", backupPath);
            CleanupFolder(stagingPackagePath);
            return false;
        }

        // Move new package into place with retry logic (after cleanup & backup logic above)
        try
        {
            _retryPipeline.Execute(
                cancellationToken =>
                {
                    // The live path is free at this point, since the old folder was moved to the
                    // backup or never existed.
                    _directory.Move(stagingPackagePath, livePackagePath);
                    _logger.LogInformation("Successfully deployed new package to {LivePath}", livePackagePath);
                },
                _applicationStoppingToken.ApplicationStopping);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deploy new package to {LivePath}", livePackagePath);
            // This is reached only after the backup step succeeded, so the backup path holds the
            // previous package if there was one.
            RestoreBackup(backupPath, livePackagePath);
            return false;
        }
        finally
        {
            // Runs on success and failure alike. After success the backup holds the old version
            // and is discarded. After a successful restore it no longer exists, so the call
            // returns at once.
            CleanupFolder(backupPath);
            CleanupFolder(stagingPackagePath);
        }

        return true;
    }
    
    /// <summary>
    /// Stopping the processes is best-effort: a failure is logged and the retry still happens. The
    /// retried MoveToBackup goes through the retry pipeline again, so this adds up to four more
    /// attempts.
    /// </summary>
    private bool TryForceStopAndRetryBackup(IOException ex, string livePackagePath, string backupPath)
    {
        _logger.LogWarning(ex,
            "Failed to create backup of existing package at {BackupPath}, force-stopping processes under {LivePackagePath} and retrying once",
            backupPath, livePackagePath);

        try
        {
            _processService.StopProcessesUnderPath(livePackagePath);
        }
        catch (Exception stopEx)
        {
            _logger.LogWarning(stopEx, "Failed to force-stop processes under {LivePackagePath}", livePackagePath);
        }

        try
        {
            MoveToBackup(livePackagePath, backupPath);
            return true;
        }
        catch (Exception retryEx)
        {
            _logger.LogError(retryEx, "Failed to create backup of existing package at {BackupPath} after force-stop retry", backupPath);
            return false;
        }
    }

    /// <summary>
    /// Does nothing when the live folder is absent, which is how a first-time install passes the
    /// backup step. The existence check sits inside the retried callback, so each attempt re-checks
    /// it.
    /// </summary>
    private void MoveToBackup(string livePackagePath, string backupPath)
    {
        // Move directory with retry logic
        _retryPipeline.Execute(
            cancellationToken =>
            {
                if (_directory.Exists(livePackagePath))
                {
                    _directory.Move(livePackagePath, backupPath);
                    _logger.LogDebug("Successfully moved existing package to backup at {BackupPath}", backupPath);
                }
            },
            _applicationStoppingToken.ApplicationStopping);
    }

    // Puts the previous package back in place, so a failed deploy leaves it installed.
    private void RestoreBackup(string backupPath, string livePackagePath)
    {
        // Not retried and never throws, since it already runs on a failure path and its caller
        // returns false regardless.
        try
        {
            if (_directory.Exists(backupPath))
            {
                _directory.Move(backupPath, livePackagePath);
                _logger.LogInformation("Restored the previous package to {LivePath}", livePackagePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore the previous package from {BackupPath}", backupPath);
        }
    }

    /// <summary>
    /// Deletes recursively and logs any error only at debug level, so it is usable on every cleanup
    /// path. A folder that stays behind is tried again by the next Deploy, which cleans the same
    /// staging and backup paths.
    /// </summary>
    private void CleanupFolder(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath) || !_directory.Exists(folderPath))
        {
            return;
        }

        try
        {
            _directory.Delete(folderPath, true);
            _logger.LogDebug("Cleaned up folder at {FolderPath}", folderPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to clean up folder at {FolderPath}", folderPath);
        }
    }
    
    private bool UnzipPackage(byte[] package, bool isCrossPlatformPackage, string path)
    {
        try
        {
            _retryPipeline.Execute(
                cancellationToken =>
                {
                    // The password is fetched on each attempt and depends only on whether the
                    // package is cross-platform.
                    _zip.Unzip(package, path, _passwordProvider.GetPassword(isCrossPlatformPackage));
                    _logger.LogDebug("Successfully unzipped package to {Path}", path);
                },
                _applicationStoppingToken.ApplicationStopping);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unzip package to {Path}", path);
            return false;
        }
        return true;
    }
}
