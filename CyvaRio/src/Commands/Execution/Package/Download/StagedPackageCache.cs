/*
 * Stores each downloaded package zip at one path in the staging folder, built from its name and
 * version. Save writes the bytes there, and TryGetValid reads them back and checks them with the
 * package file validator. A zip that fails the check is deleted, so later calls find nothing
 * staged.
 */
using CyvaRio.Infra.FileAbstraction;

namespace CyvaRio.Commands.Execution.Package.Download;

/// <summary>
/// Keeps a downloaded package zip in the staging folder, named by package and version, until it is
/// deployed.
/// </summary>
internal class StagedPackageCache : IStagedPackageCache
{
    private readonly IFileLocations _fileLocations;
    private readonly IFile _file;
    private readonly IPackageFileValidator _packageFileValidator;
    private readonly ILogger<StagedPackageCache> _logger;

    public StagedPackageCache(IFileLocations fileLocations, IFile file, IPackageFileValidator packageFileValidator,
        ILogger<StagedPackageCache> logger)
    {
        _fileLocations = fileLocations;
        _file = file;
        _packageFileValidator = packageFileValidator;
        _logger = logger;
    }

    /// <summary>
    /// Null when nothing is staged or the staged zip no longer passes the checksum.
    /// </summary>
    public async ValueTask<byte[]> TryGetValid(IPackageDownloadArguments package)
    {
        var path = ZipPath(package);
        if (!_file.Exists(path))
        {
            return null;
        }

        var zip = await _file.ReadAllBytes(path);
        // Validator logging is off here because this method logs the outcome itself: information
        // when the zip is used, a warning when it is dropped.
        if (_packageFileValidator.IsValidPackageFile(zip, package, logFailure: false))
        {
            _logger.LogInformation("Using staged package zip {Path}", path);
            return zip;
        }

        _logger.LogWarning("Staged package zip {Path} is not valid, removing it", path);
        // After the bad zip is deleted, the next call returns null at the existence check instead
        // of reading and rejecting it again.
        Remove(package);
        return null;
    }

    public ValueTask Save(IPackageDownloadArguments package, byte[] zip) => _file.WriteAll(ZipPath(package), zip);

    public void Remove(IPackageDownloadArguments package)
    {
        var path = ZipPath(package);
        // The existence check means removing a package that was never staged does nothing.
        if (_file.Exists(path))
        {
            _file.Delete(path);
        }
    }

    /// <summary>
    /// For example, Name "tools" and Version "1.2.0" give "tools.1.2.0.zip" inside PackagesStaging.
    /// </summary>
    private string ZipPath(IPackageDownloadArguments package) =>
        Path.Combine(_fileLocations.PackagesStaging, $"{package.Name}.{package.Version}.zip");
}
