/*
 * Records and looks up failed downloads by package name and version.
 */
using System;

namespace CyvaRio.Commands.Execution.Package.Download;

public interface IPackageDownloadTracker
{
    PackageDownloadStatus GetFailed(string packageName, Version version);
    void SetFailed(string packageName, Version version);
}
