/*
 * Gives the zip archive password for a package, with one fixed value for cross-platform packages
 * and another for all others.
 */
using CyvaRio.Commands.Execution.Package.Download;

namespace CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;

public class ZipPasswordProvider : IZipPasswordProvider
{
    public string GetPassword(bool isCrossPlatform)
    {
        if (!isCrossPlatform)
        {
            return "<ZIP_PASSWORD>";
        }

        return "<CROSS_PLATFORM_ZIP_PASSWORD>";
    }
}
