/*
 * Fixes the required runtime to Microsoft.NETCore.App, major version 10. Subclasses supply the
 * install script's name and download URL, the install command and the runtime-listing command.
 */
namespace CyvaRio.Infra.PackagesRuntime;

public abstract class PackagesRuntimeConfigurationProviderBase : IPackagesRuntimeConfigurationProvider
{
    public int VersionNumber => 10;
    public string VersionName => "Microsoft.NETCore.App";

    public abstract string GetInstallationScriptName();
    
    public abstract string GetInstallationScriptUrl();
    
    public abstract string GetInstallationScriptCommand(string scriptPath, string installFolderPath);

    public abstract string GetInstalledRuntimes(string dotnetExecPath);
}
