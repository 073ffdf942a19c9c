/*
 * Remembers, for each package name and version, when its download last failed. A pair that never
 * failed reports DateTime.MinValue, and each new failure overwrites the earlier time.
 */
using System.Collections.Concurrent;
using CyvaRio.Infra.Time;

namespace CyvaRio.Commands.Execution.Package.Download;

internal class PackageDownloadTracker : IPackageDownloadTracker
{
    /// <summary>
    /// One shared record serves every pair that has no failure entry.
    /// </summary>
    private static readonly PackageDownloadStatus NeverFailed = new(DateTime.MinValue);

    private readonly ConcurrentDictionary<(string PackageName, Version Version), PackageDownloadStatus> _failedDownloads = new();
    private readonly ITimeProvider _timeProvider;

    public PackageDownloadTracker(ITimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public PackageDownloadStatus GetFailed(string packageName, Version version) =>
        _failedDownloads.GetValueOrDefault((packageName, version), NeverFailed);

    public void SetFailed(string packageName, Version version) =>
        _failedDownloads[(packageName, version)] = new PackageDownloadStatus(_timeProvider.GetTime());
}
