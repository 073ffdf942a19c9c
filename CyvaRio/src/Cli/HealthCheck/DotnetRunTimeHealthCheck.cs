/*
 * Checks that an installed runtime matches the configured name and major version, adding one
 * healthy or unhealthy status per call.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using CyvaRio.Infra.PackagesRuntime;

namespace CyvaRio.Cli.HealthCheck;

public class DotnetRunTimeHealthCheck : IHealthCheck
{
    private readonly List<HealthStatus> _healthStatuses = new();

    private readonly IPackagesRuntimeConfigurationProvider _packagesRuntimeConfigurationProvider;
    private readonly IPackagesRuntimeInstaller _packagesRuntimeInstaller;

    public DotnetRunTimeHealthCheck(IPackagesRuntimeConfigurationProvider packagesRuntimeConfigurationProvider,
                                    IPackagesRuntimeInstaller packagesRuntimeInstaller)
    {
        _packagesRuntimeConfigurationProvider = packagesRuntimeConfigurationProvider;
        _packagesRuntimeInstaller = packagesRuntimeInstaller;
    }

    public async ValueTask<IEnumerable<HealthStatus>> Execute()
    {
        try
        {
            var installedRuntimes = (await _packagesRuntimeInstaller.GetInstalledRuntimes()).ToImmutableArray();
            // A runtime matches only when its name equals VersionName exactly and its major
            // version equals VersionNumber. For example, version 8.0.4 matches a VersionNumber of
            // 8 whatever its minor and patch numbers. The first match is reported with its full
            // version.
            var runtime = installedRuntimes.FirstOrDefault(r => r.Name.Equals(_packagesRuntimeConfigurationProvider.VersionName) &&
                                                                r.Version.Major == _packagesRuntimeConfigurationProvider.VersionNumber);

            _healthStatuses.Add(runtime is not null
                                    ? new HealthStatus(true, $".NET runtime is available: {runtime.Name} {runtime.Version}")
                                    : new HealthStatus(false, ".NET runtime is not available."));
        }
        catch
        {
            _healthStatuses.Add(new HealthStatus(false, ".NET runtime is not available."));
        }

        return _healthStatuses;
    }

    public int Order => 4;
    public string Name => ".NET runtime";
    public string Description => "Checks if the .NET runtime is available.";
}
