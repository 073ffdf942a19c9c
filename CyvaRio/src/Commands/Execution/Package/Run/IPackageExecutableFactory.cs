/*
 * Builds a string for a package's executable from its name and cross-platform flag.
 */
namespace CyvaRio.Commands.Execution.Package.Run;

public interface IPackageExecutableFactory
{
    string Create(string packageName, bool isCrossPlatformPackage);
}
