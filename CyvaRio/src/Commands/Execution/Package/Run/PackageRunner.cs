/*
 * Runs a package in checked steps: it ensures the runtime for cross-platform packages, resolves
 * the executable and makes it executable, then starts it with the built arguments. A failed step
 * logs and returns without throwing, and only a started process is recorded in the execution
 * tracker. StopRunningCommands later reads that record to stop a package's processes. Stopping
 * inner executables is left to subclasses.
 */
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.PackagesRuntime;
using CyvaRio.Infra.ProcessAbstraction;

namespace CyvaRio.Commands.Execution.Package.Run;

/// <summary>
/// Starts a deployed package and tracks its process by package name and command id.
/// </summary>
public abstract class PackageRunner : IPackageRunner
{
    private readonly IPackageExecutionTracker _packageExecutionTracker;
    /// <summary>
    /// Protected, unlike the other dependencies, so subclasses can reach the process service.
    /// </summary>
    protected readonly IProcessService _processService;
    private readonly IRunArgumentsFactory _runArgumentsFactory;
    private readonly IPackageExecutableFactory _packageExecutableFactory;
    private readonly IPackagesRuntimeManager _packagesRuntimeManager;
    private readonly IFilePermissionsService _filePermissionsService;
    private readonly ILogger<PackageRunner> _logger;

    protected PackageRunner(
        IPackageExecutionTracker packageExecutionTracker,
        IProcessService processService,
        IRunArgumentsFactory runArgumentsFactory,
        IPackageExecutableFactory packageExecutableFactory,
        IPackagesRuntimeManager packagesRuntimeManager,
        IFilePermissionsService filePermissionsService,
        ILogger<PackageRunner> logger)
    {
        _packageExecutionTracker = packageExecutionTracker;
        _processService = processService;
        _runArgumentsFactory = runArgumentsFactory;
        _packageExecutableFactory = packageExecutableFactory;
        _packagesRuntimeManager = packagesRuntimeManager;
        _filePermissionsService = filePermissionsService;
        _logger = logger;
    }

    public async ValueTask Run(Guid commandId, string packageName, string arguments, bool isCrossPlatformPackage)
    {
        // A cross-platform package needs the bundled runtime; while it is still being installed the
        // command is skipped.
        if (isCrossPlatformPackage && !_packagesRuntimeManager.TryEnsureInstalledLatestDotNetRuntime())
        {
            _logger.LogWarning("The .NET runtime for packages is not installed yet, package {Package} is not run, command: {CommandId}",
                packageName, commandId);
            return;
        }

        // The executable here and the arguments below both follow the cross-platform flag, so the
        // launch path and its arguments match.
        var executable = _packageExecutableFactory.Create(packageName, isCrossPlatformPackage);
        if (!await _filePermissionsService.EnsureExecutable(executable))
        {
            _logger.LogError("Package {Package} executable is not runnable: {Executable}", packageName, executable);
            return;
        }

        var runArguments = _runArgumentsFactory.Create(commandId, packageName, arguments, isCrossPlatformPackage);
        // A null process means the start failed. Nothing is tracked then, so StopRunningCommands
        // has nothing to find for this command.
        var process = await _processService.Run(executable, runArguments);
        if (process is null)
        {
            _logger.LogError("Failed running package {Package}, command: {CommandId}", packageName, commandId);
            return;
        }

        // Recorded under both the package name and the command id, but StopRunningCommands looks
        // up executions by name alone.
        _packageExecutionTracker.AddExecution(packageName, commandId, process);
        _logger.LogInformation("Package {Package} is running, command: {CommandId}", packageName, commandId);
    }

    public ValueTask StopRunningCommands(string packageName)
    {
        // Every tracked process of the package is stopped, whichever command started it.
        foreach (var process in _packageExecutionTracker.GetExecutions(packageName))
        {
            _processService.Stop(process);
        }

        return ValueTask.CompletedTask;
    }

    public abstract ValueTask StopRunningInnerPackageExecutables(string packageName);
}
