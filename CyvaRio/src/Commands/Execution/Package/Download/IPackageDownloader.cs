/*
 * Downloads a package from a URL into a PackageDownloadResult.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

public interface IPackageDownloader
{
    ValueTask<PackageDownloadResult> DownloadPackage(string url);
}
