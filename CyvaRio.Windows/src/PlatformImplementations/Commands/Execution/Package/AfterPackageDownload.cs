/*
 * Gives Windows a post-download package step that does nothing, finishing at once for every
 * package.
 */
using CyvaRio.Commands.Execution.Package.Download;
using System.Threading.Tasks;

namespace CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;

public class AfterPackageDownload : IAfterPackageDownload
{
    public ValueTask Do(string packageName, bool isCrossPlatformPackage)
    {
       // Both arguments are ignored, and the already-completed ValueTask needs no allocation.
       return ValueTask.CompletedTask;
    }
}
