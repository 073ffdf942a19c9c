/*
 * Tries to ensure a .NET runtime is installed, returns success as a bool, and lists installed
 * runtime versions.
 */
namespace CyvaRio.Infra.PackagesRuntime;

public interface IPackagesRuntimeInstaller
{
    ValueTask<bool> TryEnsureInstalledDotNetRuntimeAsync();

    ValueTask<IEnumerable<ApplicationVersion>> GetInstalledRuntimes();
}
