/*
 * Queued wrapper around a PackageCommand. Executing it only stamps the enqueue time and hands it
 * to the ordered-commands service, which runs the inner command later. IsEligibleForExecution then
 * decides whether the queued entry is still within its time-to-live.
 */
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.Time;

namespace CyvaRio.Commands.Ordered;

public class OrderedCommand : ICommand
{
	private readonly IOrderedCommandsService _orderedCommandsService;
	private readonly ITimeProvider _timeProvider;

	/// <summary>
	/// 21600 seconds is six hours; OrderedCommandsService divides it by 6 to get a one-hour default
	/// wait for process exit.
	/// </summary>
	public const int DefaultQueueTtlSeconds = 21600;

	public OrderedCommand(IOrderedCommandsService orderedCommandsService, ITimeProvider timeProvider)
	{
		_orderedCommandsService = orderedCommandsService;
		_timeProvider = timeProvider;
	}

	/// <summary>
	/// Id reads through Command, so reading it throws if Command is null.
	/// </summary>
	public Guid Id => Command.Id;
	public PackageCommand Command { get; set; }
	public int? WaitForProcessExitTimeoutSeconds { get; set; }
	public int? SleepBeforeNextCommandSeconds { get; set; }
	public int? QueueTtlSeconds { get; set; }
	public DateTimeOffset? EnqueuedAt { get; set; }

	public async ValueTask Execute()
	{
		// The time is stamped before Add, so the persisted entry carries it and the TTL check has
		// a start point.
		EnqueuedAt = _timeProvider.GetLocalTime();
		await _orderedCommandsService.Add(this);
	}

	internal bool IsEligibleForExecution()
	{
		if (Command == null) return false;

		if (!EnqueuedAt.HasValue) return false;

		var ttlSeconds = QueueTtlSeconds ?? DefaultQueueTtlSeconds;
		var elapsed = _timeProvider.GetLocalTime().Subtract(EnqueuedAt.Value).TotalSeconds;
		// An age equal to the TTL is still eligible: with the default 21600 s, an entry 21600 s
		// old runs and one 21601 s old does not.
		return !(elapsed > ttlSeconds);
	}
}
