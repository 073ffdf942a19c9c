/*
 * Lets callers check, without blocking, whether the packages runtime is ready, and starts the
 * installer in the background when it is not. TryEnsureInstalledLatestDotNetRuntime returns true
 * only after a background attempt has stored success, or straight away on Linux, where the flag is
 * set at construction. Otherwise it launches an attempt unless one is still pending or running,
 * and returns false. Callers must keep asking until a later call sees the stored result.
 */
using System.Collections.Concurrent;
using CyvaRio.Infra.Os;

namespace CyvaRio.Infra.PackagesRuntime;

public sealed class PackagesRuntimeManager : IPackagesRuntimeManager, IDisposable
{
    private const string CacheRuntimeInstalledKey = "LatestRuntimeInstalled";

    /// <summary>
    /// A missing key reads as false. The background task writes the flag and callers read it,
    /// possibly on different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _cache;
    private readonly ILogger<PackagesRuntimeManager> _logger;
    private readonly IPackagesRuntimeInstaller _packagesRuntimeInstaller;
    private Task? _verifyLatestRuntimeTask;

    public PackagesRuntimeManager(ILogger<PackagesRuntimeManager> logger,
        IPackagesRuntimeInstaller packagesRuntimeInstaller, IOsTypeProvider osTypeProvider)
    {
        _logger = logger;
        _packagesRuntimeInstaller = packagesRuntimeInstaller;
        _cache = new ConcurrentDictionary<string, bool>();

        // On Linux the flag starts as true, so the installer is never called.
        if (osTypeProvider.OsType == OsType.Linux)
        {
            LatestRuntimeInstalled = true;
        }
    }

    public bool LatestRuntimeInstalled
    {
        get => _cache.TryGetValue(CacheRuntimeInstalledKey, out var value) && value;
        // AddOrUpdate stores the value whether or not the key already exists.
        private set => _cache.AddOrUpdate(CacheRuntimeInstalledKey, value, (_, _) => value);
    }

    public bool TryEnsureInstalledLatestDotNetRuntime()
    {
        _logger.LogDebug("Call to ensure installed .NET runtime");

        return LatestRuntimeInstalled || LaunchEnsureInstalledDotnetRuntimeTask();
    }

    private bool LaunchEnsureInstalledDotnetRuntimeTask()
    {
        if (ShouldNotRunTask())
        {
            _logger.LogDebug("Pass launching task to verify installed .NET runtime, task status: {Status}",
                _verifyLatestRuntimeTask!.Status);

            return false;
        }

        _verifyLatestRuntimeTask = Task.Run(async () =>
        {
            var success = await _packagesRuntimeInstaller.TryEnsureInstalledDotNetRuntimeAsync();

            // A failed attempt stores false, so the next call, once this task has finished,
            // launches another attempt.
            LatestRuntimeInstalled = success;

            _logger.LogInformation("Task completed - .NET runtime installed: {LatestRuntimeInstalled}",
                LatestRuntimeInstalled);
        });

        // Returns false even after launching, because the outcome only becomes visible to a later
        // call once the task has stored it.
        return false;
    }

    private bool ShouldNotRunTask()
    {
        // Only these four statuses block a new launch. RanToCompletion, Faulted and Canceled all
        // count as finished and allow a new attempt.
        return _verifyLatestRuntimeTask != null && (
            _verifyLatestRuntimeTask.Status.Equals(TaskStatus.Created) ||
            _verifyLatestRuntimeTask.Status.Equals(TaskStatus.WaitingToRun) ||
            _verifyLatestRuntimeTask.Status.Equals(TaskStatus.WaitingForActivation) ||
            _verifyLatestRuntimeTask.Status.Equals(TaskStatus.Running));
    }

    public void Dispose()
    {
        // Only a completed task can be disposed; a running one is left to finish on its own.
        if (_verifyLatestRuntimeTask?.IsCompleted == true)
        {
            _verifyLatestRuntimeTask.Dispose();
        }
    }
}
