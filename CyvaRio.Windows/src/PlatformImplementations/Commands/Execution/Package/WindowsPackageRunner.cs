/*
 * Stops a package's helper processes on Windows. It recursively finds every .exe under the
 * package's folder in the packages location, skips the package's own main executable, and asks the
 * process service to stop each remaining one by process name. All other run behaviour comes from
 * the base PackageRunner.
 */
using CyvaRio.Commands.Execution.Package.Download;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.PackagesRuntime;
using CyvaRio.Infra.ProcessAbstraction;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;

public class WindowsPackageRunner : PackageRunner
{
    private readonly IFileLocations _fileLocations;
    private readonly ILogger<WindowsPackageRunner> _logger;

    public WindowsPackageRunner(
        IPackageExecutionTracker packageExecutionTracker,
        IProcessService processService,
        IRunArgumentsFactory runArgumentsFactory,
        IPackageExecutableFactory packageExecutableFactory,
        IPackagesRuntimeManager packagesRuntimeManager,
        IFileLocations fileLocations,
        IFilePermissionsService filePermissionsService,
        ILogger<WindowsPackageRunner> logger)
        : base(packageExecutionTracker, processService, runArgumentsFactory, packageExecutableFactory, packagesRuntimeManager, filePermissionsService, logger)
    {
        _fileLocations = fileLocations;
        _logger = logger;
    }

    /// <summary>
    /// Does all its work synchronously and returns an already completed ValueTask on every path.
    /// </summary>
    public override ValueTask StopRunningInnerPackageExecutables(string packageName)
    {
        var packageDirectory = Path.Combine(_fileLocations.Packages, packageName);
        // With no extracted package folder there is nothing to stop, so the method returns
        // quietly.
        if (!Directory.Exists(packageDirectory))
        {
            return ValueTask.CompletedTask;
        }

        // Paths ending in "<packageName>.exe", compared ignoring case, are excluded. For package
        // "Agent", "bin\Agent.exe" is skipped and "bin\helper.exe" is kept.
        var innerExecutables = Directory.EnumerateFiles(packageDirectory, "*.exe", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith(packageName + ".exe", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var exe in innerExecutables)
        {
            // Turns "bin\helper.exe" into "helper", the name form handed to the process service.
            var processName = Path.GetFileNameWithoutExtension(exe);
            if (string.IsNullOrEmpty(processName))
            {
                continue;
            }

            _logger.LogInformation("Requesting stop for inner package executable: {Executable} (package: {Package})", processName, packageName);
            _processService.Stop(processName);
        }

        return ValueTask.CompletedTask;
    }
}
