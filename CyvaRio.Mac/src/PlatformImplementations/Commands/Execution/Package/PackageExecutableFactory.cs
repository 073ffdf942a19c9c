/*
 * Chooses the program that launches a package: non-cross-platform packages use their own
 * executable path from the file locations, and cross-platform packages are started through the
 * dotnet host in the runtime folder.
 */
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.FileAbstraction;

namespace CyvaRio.Mac.PlatformImplementations.Commands.Execution.Package;

internal class PackageExecutableFactory : IPackageExecutableFactory
{
    private readonly IFileLocations _fileLocations;

    public PackageExecutableFactory(IFileLocations fileLocations)
    {
        _fileLocations = fileLocations;
    }
    public string Create(string packageName, bool isCrossPlatformPackage)
    {
        if (!isCrossPlatformPackage)
            return _fileLocations.ExePath(packageName, isCrossPlatformPackage);

        // Cross-platform packages run under the dotnet host, so the package itself is passed as an
        // argument.
        return Path.Combine(_fileLocations.DotNetRuntime, "dotnet");
    }
}
