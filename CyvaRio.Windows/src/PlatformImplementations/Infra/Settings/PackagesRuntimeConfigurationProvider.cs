/*
 * Supplies the Windows command strings for installing and probing the .NET runtime that packages
 * run on: the name and download location of the official dotnet-install PowerShell script, the
 * command that runs it, and the command that lists installed runtimes.
 */
using CyvaRio.Infra.PackagesRuntime;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Settings;

public class PackagesRuntimeConfigurationProvider : PackagesRuntimeConfigurationProviderBase
{
    public override string GetInstallationScriptName() => "dotnetinstall.ps1";

    public override string GetInstallationScriptUrl() => "https://dot.net/v1/dotnet-install.ps1";

    public override string GetInstallationScriptCommand(string scriptPath, string installFolderPath)
    {
        const string forceTls12 = "[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12";
        // Forces TLS 1.2 in the PowerShell session before invoking the script. Paths are
        // single-quoted for PowerShell, and the channel is VersionNumber plus ".0", so a
        // VersionNumber of 8 gives -Channel 8.0.
        return $"powershell.exe -ExecutionPolicy unrestricted -NoProfile -Command \"{forceTls12}; & '{scriptPath}' -Channel {VersionNumber}.0 -Runtime dotnet -InstallDir '{installFolderPath}'\"";
    }

    public override string GetInstalledRuntimes(string dotnetExecPath)
    {
        // Quoting the executable path keeps cmd from splitting paths that contain spaces.
        return $"\"{dotnetExecPath}\" --list-runtimes";
    }
}
