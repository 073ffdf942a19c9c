/*
 * Records, per package name, the process started for each command id, so a caller can fetch every
 * process for a package or one process by package and command. Entries come in through
 * AddExecution and drop out when their process raises Exited. Dispose's stop-all path is guarded
 * by a counter so that it runs at most once.
 */
using System.Collections.Concurrent;
using CyvaRio.Infra.ProcessAbstraction;

namespace CyvaRio.Commands.Execution.Package.Run;

public sealed class PackageExecutionTracker(IProcessService processService) : IPackageExecutionTracker, IDisposable
{
    private readonly IProcessService _processService = processService;

    // 1 argument packageName
    private readonly ConcurrentDictionary<string, PackageCommands> _packageToCommandProcesses = new();

    private class PackageCommands
    {
        private readonly ConcurrentDictionary<Guid, IProcess> _commands = new();

        public void AddCommand(Guid commandId, IProcess process)
        {
            // Each entry removes itself when its process exits. TryAdd keeps an existing entry
            // with the same id.
            process.Exited += (_, _) => _commands.Remove(commandId, out _);
            _commands.TryAdd(commandId, process);
        }

        public IProcess? GetCommand(Guid commandId)
        {
            return _commands.GetValueOrDefault(commandId);
        }

        public IEnumerable<IProcess> GetAll()
        {
            return _commands.Values;
        }
    }

    public void AddExecution(string packageName, Guid commandId, IProcess process)
    {
        // GetOrAdd creates a package's inner map on first use, and inner maps are kept even when
        // they are empty.
        _packageToCommandProcesses
            .GetOrAdd(packageName, _ => new PackageCommands())
            .AddCommand(commandId, process);
    }

    public IEnumerable<IProcess> GetExecutions(string packageName)
    {
        // ToList gives the caller its own list, and an unknown package yields an empty array
        // instead of null.
        return _packageToCommandProcesses.TryGetValue(packageName, out var packageProcesses)
            ? packageProcesses.GetAll().ToList()
            : Array.Empty<IProcess>();
    }

    public IProcess? GetExecution(string packageName, Guid commandId)
    {
        return _packageToCommandProcesses.TryGetValue(packageName, out var processes)
            ? processes.GetCommand(commandId)
            : null;
    }

    private int _disposed;

    public void Dispose()
    {
        if (ShouldStopRunningPackages)
        {
            // Prevent multiple dispose execution
            if (Interlocked.Increment(ref _disposed) > 1)
            {
                return;
            }

            // Only the first Dispose gets here, because Interlocked.Increment returns 1 just once.
            // Every tracked process across all packages is then stopped in parallel.
            Parallel.ForEach(_packageToCommandProcesses.Values
                    .SelectMany(packageProcesses => packageProcesses.GetAll()),
                process =>
                {
                    _processService.Stop(process);
                });
        }
    }

    private static bool ShouldStopRunningPackages => false;
}
