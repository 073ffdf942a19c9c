/*
 * Runs one package command again and again on a background loop. The first run waits a random 0–9
 * seconds, and later runs wait Interval between them. Start builds the loop through the stoppable
 * task factory. Each pass stores the time it finished as ticks through Interlocked.
 * RestartIfOverdue reads that value, compares it with the current time, and builds a new loop once
 * a full Interval has gone by. Interval and PackageCommand must be set before Start, EligibleToRun
 * or RestartIfOverdue is used.
 */
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Exceptions;
using CyvaRio.Infra.ProcessAbstraction;
using CyvaRio.Infra.TaskAbstraction;
using CyvaRio.Infra.Time;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Recurring;

public sealed class RecurringCommand : IDisposable
{
    /// <summary>
    /// The loop that is running now. RestartIfOverdue replaces it, so Dispose always stops the
    /// latest loop.
    /// </summary>
    private StoppableTask _commandExecutionLoop;
    private readonly IPackageExecutionTracker _packageExecutionTracker;
    private readonly IProcessService _processService;
    private readonly IDelayProvider _delayProvider;
    private readonly IStoppableTaskFactory _stoppableTaskFactory;
    private readonly ITimeProvider _timeProvider;
    private readonly ILogger<RecurringCommand> _logger;
    /// <summary>
    /// Names are matched against PackageCommand.Name by exact, case-sensitive equality through
    /// Array.IndexOf.
    /// </summary>
    private readonly string[] _ignoredPackages = ["Agent.Package.Availability", "Agent.Package.IotPoc"];
    /// <summary>
    /// Ticks of the time provider's clock when the last run completed. A value of 0 means no run
    /// has finished yet.
    /// </summary>
    private long _lastExecutedAtTicks;

    public RecurringCommand(IPackageExecutionTracker packageExecutionTracker, IProcessService processService, IDelayProvider delayProvider, IStoppableTaskFactory stoppableTaskFactory, ITimeProvider timeProvider, ILogger<RecurringCommand> logger)
    {
        _packageExecutionTracker = packageExecutionTracker;
        _processService = processService;
        _delayProvider = delayProvider;
        _stoppableTaskFactory = stoppableTaskFactory;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public TimeSpan Interval { get; set; }

    public PackageCommand PackageCommand { get; set; }

    /// <summary>
    /// For example, an Interval of five minutes and a name not in the ignored list gives true. A
    /// zero or negative Interval gives false.
    /// </summary>
    public bool EligibleToRun => IsIntervalValid() && IsPackageNotIgnored();

    private bool IsIntervalValid()
    {
        return Interval > TimeSpan.Zero;
    }

    private bool IsPackageNotIgnored()
    {
        return Array.IndexOf(_ignoredPackages, PackageCommand.Name) < 0;
    }

    public void Start()
    {
        // Run is handed to the factory, and the returned task is kept so it can be disposed later.
        _commandExecutionLoop = _stoppableTaskFactory.From(Run);
    }

    private async ValueTask Run(CancellationToken cancellationToken)
    {
        // Next(10) returns 0 to 9, so the first run starts somewhere from 0 to 9 whole seconds
        // after the loop begins.
        await _delayProvider.Delay(TimeSpan.FromSeconds(Random.Shared.Next(10)), cancellationToken);
        // With DelayProvider, a cancelled delay returns quietly instead of throwing, so the loop
        // ends at this check.
        while (cancellationToken.IsCancellationRequested is false)
        {
            // If Execute throws, Run ends, the loop stops and the timestamp keeps its previous
            // value.
            await PackageCommand.Execute();
            // The timestamp is taken after the run completes, so elapsed time counts from the end
            // of the last run. Interlocked makes the 64-bit write whole for RestartIfOverdue.
            Interlocked.Exchange(ref _lastExecutedAtTicks, _timeProvider.GetTime().Ticks);
            await _delayProvider.Delay(Interval, cancellationToken);
        }
    }

    public void RestartIfOverdue()
    {
        var lastExecutedAtTicks = Interlocked.Read(ref _lastExecutedAtTicks);
        // No run has completed yet, and this includes the random delay before the first run.
        if (lastExecutedAtTicks is 0)
        {
            return;
        }

        // Only the ticks matter when DateTime values are subtracted, so the Kind set here does not
        // change elapsed.
        var lastExecutedAt = new DateTime(lastExecutedAtTicks, DateTimeKind.Utc);
        var elapsed = _timeProvider.GetTime() - lastExecutedAt;

        // Example with Interval 10 min and the last run at 12:00: at 12:07, elapsed is 7 min and
        // the method returns; at 12:10 or later it restarts.
        if (elapsed < Interval)
        {
            return;
        }

        _logger.LogInformation("Recurring command {Name} overdue after system resume (elapsed: {Elapsed}), restarting", PackageCommand.Name, elapsed);
        // The old loop is stopped before the new one starts. The new loop begins again with a
        // random delay, and the old timestamp stays until its first run completes.
        _commandExecutionLoop.Dispose();
        _commandExecutionLoop = _stoppableTaskFactory.From(Run);
    }

    public void Dispose() => _commandExecutionLoop.Dispose();
}
