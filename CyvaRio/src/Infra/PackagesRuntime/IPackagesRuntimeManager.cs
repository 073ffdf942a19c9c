/*
 * Tries synchronously to ensure the latest .NET runtime is installed and returns success as a
 * bool.
 */
namespace CyvaRio.Infra.PackagesRuntime;

public interface IPackagesRuntimeManager
{
    bool TryEnsureInstalledLatestDotNetRuntime();
}
