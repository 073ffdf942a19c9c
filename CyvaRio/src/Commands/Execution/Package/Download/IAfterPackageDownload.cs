/*
 * Declares one asynchronous callback that takes a package name and a cross-platform flag.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download
{
    public interface IAfterPackageDownload
    {
        ValueTask Do(string packageName, bool isCrossPlatformPackage);
    }
}
