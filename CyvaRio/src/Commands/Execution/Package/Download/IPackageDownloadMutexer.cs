using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

/// <summary>
/// A manager of concurrent package downloads.
/// We released the same package twice at the same time,
/// and we got into problem -- same file written from another thread at the same time.
/// </summary>
public interface IPackageDownloadMutexer
{
    /// <summary>
    /// Pair each Lock with a Release for the same package name, even when the work fails.
    /// </summary>
    ValueTask Lock(string packageName);
    void Release(string packageName);
}
