/*
 * Chooses the program to start for a package: its own .exe under the packages folder, or, for
 * cross-platform packages, the dotnet host in the .dotnet runtime folder under the agent's base
 * path.
 */
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.FileAbstraction;

namespace CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;

internal class PackageExecutableFactory : IPackageExecutableFactory
{
    private readonly IFileLocations _fileLocations;

    public PackageExecutableFactory(IFileLocations fileLocations)
    {
        _fileLocations = fileLocations;
    }

    public string Create(string packageName, bool isCrossPlatformPackage)
    {
        if (!isCrossPlatformPackage) return _fileLocations.ExePath(packageName, isCrossPlatformPackage);
        return Path.Combine(_fileLocations.DotNetRuntime, "dotnet");
    }
}
