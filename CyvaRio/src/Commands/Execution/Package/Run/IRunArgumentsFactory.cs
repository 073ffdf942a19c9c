/*
 * Builds the final argument string from the command id, package name, base arguments and platform
 * flag.
 */
using System;

namespace CyvaRio.Commands.Execution.Package.Run;

public interface IRunArgumentsFactory
{
    string Create(Guid commandId, string packageName, string baseArguments, bool isCrossPlatformPackage);
}
