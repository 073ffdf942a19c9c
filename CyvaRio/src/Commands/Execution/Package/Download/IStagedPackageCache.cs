/*
 * Caches downloaded package zips: save one, fetch it back only if it is still valid, or remove it.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

public interface IStagedPackageCache
{
    ValueTask<byte[]> TryGetValid(IPackageDownloadArguments package);

    ValueTask Save(IPackageDownloadArguments package, byte[] zip);

    void Remove(IPackageDownloadArguments package);
}
