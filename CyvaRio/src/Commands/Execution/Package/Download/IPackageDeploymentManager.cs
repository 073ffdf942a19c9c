/*
 * Deploys package bytes under a name and reports success as a bool.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

public interface IPackageDeploymentManager
{
    ValueTask<bool> Deploy(string packageName, bool isCrossPlatformPackage, byte[] package);
}
