/*
 * Describes a .NET runtime to install: its version number and name, the name and URL of the
 * installation script, and the command that runs that script into a folder.
 */
namespace CyvaRio.Infra.PackagesRuntime;

public interface IPackagesRuntimeConfigurationProvider
{
    int VersionNumber { get; }

    string VersionName { get; }

    string GetInstallationScriptName();

    string GetInstallationScriptUrl();

    string GetInstallationScriptCommand(string scriptPath, string installFolderPath);

    /// <summary>
    /// Lists installed runtimes by way of the given dotnet executable path and returns them as a
    /// string.
    /// </summary>
    string GetInstalledRuntimes(string dotnetExecPath);
}
