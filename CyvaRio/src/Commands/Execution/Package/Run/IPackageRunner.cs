/*
 * Runs a package for a command with arguments, and stops either a package's running commands or
 * its inner executables.
 */
using System;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Run;

public interface IPackageRunner
{
    ValueTask Run(Guid commandId, string packageName, string arguments, bool isCrossPlatformPackage);

    ValueTask StopRunningCommands(string packageName);

    ValueTask StopRunningInnerPackageExecutables(string packageName);
}
