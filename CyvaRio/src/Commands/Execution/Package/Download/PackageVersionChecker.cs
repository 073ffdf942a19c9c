/*
 * Reports the installed version of a package by reading its ini file, but only when both that file
 * and the package executable exist in the live location. Otherwise, or when the content cannot be
 * parsed, it returns null, which the download manager treats as a package not present locally.
 */
using CyvaRio.Infra.FileAbstraction;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

internal class PackageVersionChecker : IPackageVersionChecker
{
    private readonly IFileLocations _fileLocations;
    private readonly IFile _file;
    private readonly ILogger<PackageVersionChecker> _logger;

    public PackageVersionChecker(IFileLocations fileLocations,
                                 IFile file,
                                 ILogger<PackageVersionChecker> logger)
    {
        _fileLocations = fileLocations;
        _file = file;
        _logger = logger;
    }

    public async ValueTask<Version> ReadLocalVersion(string packageName, bool isCrossPlatformPackage)
    {
        var iniFilePath = _fileLocations.IniPath(packageName);
        var exeFilePath = _fileLocations.ExePath(packageName, isCrossPlatformPackage);
        if (!_file.Exists(iniFilePath) || !_file.Exists(exeFilePath))
        {
            return null;
        }

        try
        {
            var rawVersion = await _file.ReadAll(iniFilePath);
            // Removes "version=" wherever it occurs and trims, so "version=1.4.2\n" parses as
            // 1.4.2. A file with any other content, such as a second key line, fails to parse and
            // yields null.
            return Version.Parse(rawVersion.Replace("version=", "").Trim());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading local version for package {PackageName} from {IniPath}", packageName, iniFilePath);
            return null;
        }
    }
}
