/*
 * Reads a package's local Version, for either a native or a cross-platform package.
 */
using System;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

public interface IPackageVersionChecker
{
    ValueTask<Version> ReadLocalVersion(string packageName, bool isCrossPlatformPackage);
}
