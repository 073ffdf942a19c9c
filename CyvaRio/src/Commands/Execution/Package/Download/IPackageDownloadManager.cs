/*
 * Downloads a package only when needed, and the bool reports the outcome.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

public interface IPackageDownloadManager
{
    ValueTask<bool> DownloadPackageIfNeeded(IPackageDownloadArguments package);
}
