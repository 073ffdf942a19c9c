/*
 * Serializes work per package name. Each name maps to its own lazily created one-slot semaphore,
 * so callers for the same name wait in turn while different names proceed in parallel.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace CyvaRio.Commands.Execution.Package.Download;

internal class PackageDownloadMutexer : IPackageDownloadMutexer
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores;

    public PackageDownloadMutexer()
    {
        _semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();
    }

    public async ValueTask Lock(string packageName)
    {
        await _semaphores.GetOrAdd(packageName, _ =>new SemaphoreSlim(1, 1)).WaitAsync();
    }

    public void Release(string packageName)
    {
        // Releasing a name that was never locked is ignored rather than throwing; semaphores stay
        // in the dictionary once created.
        if (_semaphores.TryGetValue(packageName, out var semaphore))
        {
            semaphore.Release();
        }
    }
}
