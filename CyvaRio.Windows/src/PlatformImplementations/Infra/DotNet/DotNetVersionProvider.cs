using Microsoft.Win32;

namespace CyvaRio.Windows.PlatformImplementations.Infra.DotNet;

/// <summary>
/// Detects whether .NET Framework 4.7.2 (or higher) is installed on the host machine.
///
/// Detection reads the registry value
///   HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\Release
/// where any Release value >= 461808 satisfies 4.7.2.
///
/// Reference: https://learn.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
///
/// The result is computed once and cached in a nullable backing field, since the installed .NET Framework version
/// is not expected to change while the agent process is alive.
///
/// Registry views: the 64-bit view is probed first, then the 32-bit view as a fallback.
/// </summary>
public static class DotNetVersionProvider
{
    private const string NetFramework4FullSubPath = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full";
    private const int Net472MinReleaseKey = 461808;

    /// <summary>
    /// Null means not yet checked. Unsynchronised concurrent first reads may each query the
    /// registry, but they get the same answer.
    /// </summary>
    private static bool? _dotNet472Supported;

    public static bool DotNet472Supported
    {
        get
        {
            if (_dotNet472Supported is not null)
            {
                return _dotNet472Supported.Value;
            }

            var release = GetNetFramework4Release();
            var supported = release is not null && release.Value >= Net472MinReleaseKey;
            _dotNet472Supported = supported;

            return supported;
        }
    }

    private static int? GetNetFramework4Release()
    {
        // Probe the 64-bit registry view first.
        int? release = null;

        try
        {
            using var nativeHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var nativeSubKey = nativeHive.OpenSubKey(NetFramework4FullSubPath);
            // A Release value of another registry type casts to null and is treated as absent.
            release = nativeSubKey?.GetValue("Release") as int?;
        }
        catch
        {
            // Fall through to the 32-bit view below.
        }

        // A present 64-bit value wins; the 32-bit view is read only when it is missing or
        // unreadable.
        if (release is not null)
        {
            return release;
        }

        // 32-bit view.
        try
        {
            using var hive32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var subKey32 = hive32.OpenSubKey(NetFramework4FullSubPath);
            release = subKey32?.GetValue("Release") as int?;
        }
        catch
        {
            // Treat any registry-read failure as "couldn't detect" - the caller will pick the older package.
        }

        return release;
    }
}
