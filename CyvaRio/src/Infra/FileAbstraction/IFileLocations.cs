/*
 * Gives well-known paths: folders for logging, data, certificates, settings, packages and package
 * staging, the .NET runtime and its executable, and the agent, plus per-package ini and executable
 * paths.
 */
namespace CyvaRio.Infra.FileAbstraction;

public interface IFileLocations
{
    string Logging { get; }

    string Data { get; }

    string Certificates { get; }

    string Settings { get; }

    string Packages { get; }

    string PackagesStaging { get; }

    string DotNetRuntime { get; }

    string DotNetRuntimeExecutable { get; }

    string Agent { get; }

    string IniPath(string packageName);

    string ExePath(string packageName, bool isCrossPlatformPackage);

    /// <summary>
    /// This ExePath overload has the caller supply the packages root; both overloads take a flag
    /// saying whether the package is cross-platform.
    /// </summary>
    string ExePath(string packagesRoot, string packageName, bool isCrossPlatformPackage);
}
