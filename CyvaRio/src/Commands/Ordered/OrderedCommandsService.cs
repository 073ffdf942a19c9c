/*
 * Runs ordered package commands one at a time, in the order they reach the channel. Add persists a
 * command through the repository and writes it to an in-memory channel. On AgentStartingEvent,
 * Handle first writes every persisted command to the channel and then starts the single reading
 * loop. For each command, the loop drops it if it is past its TTL, sleeps, checks the TTL again,
 * removes it from storage, executes it, and then blocks until its tracked process exits or a
 * timeout stops it. The application stopping token ends the loop and any sleep.
 */
using System.Threading.Channels;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.ProcessAbstraction;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Ordered;

public class OrderedCommandsService : IOrderedCommandsService, IHandleNotification<AgentStartingEvent>
{
	private readonly IOrderedCommandsRepository _orderedCommandsRepository;
	private readonly IApplicationStoppingToken _applicationStoppingToken;
	private readonly IDelayProvider _delayProvider;
	private readonly IPackageExecutionTracker _packageExecutionTracker;
	private readonly IProcessService _processService;
	private readonly ILogger<OrderedCommandsService> _logger;
	/// <summary>
	/// The channel is unbounded, so writers never wait; SingleReader matches the one
	/// StartProcessing loop, which keeps execution sequential.
	/// </summary>
	private readonly Channel<OrderedCommand> _channel;
	private Task _processingTask;

	public OrderedCommandsService(IOrderedCommandsRepository orderedCommandsRepository,
		IApplicationStoppingToken applicationStoppingToken, IDelayProvider delayProvider,
		IPackageExecutionTracker packageExecutionTracker, ILogger<OrderedCommandsService> logger,
		IProcessService processService)
	{
		_orderedCommandsRepository = orderedCommandsRepository;
		_applicationStoppingToken = applicationStoppingToken;
		_delayProvider = delayProvider;
		_packageExecutionTracker = packageExecutionTracker;
		_logger = logger;
		_processService = processService;

		_channel = Channel.CreateUnbounded<OrderedCommand>(new UnboundedChannelOptions()
		{
			SingleReader = true
		});
	}

	public async ValueTask Add(OrderedCommand command)
	{
		_logger.LogInformation("Received ordered command, Id: {CommandId}, Command: {Command}",
			command.Id, command.Command.Name + " " + command.Command.RunArguments);

		// The command is persisted before the channel write, so one that has not yet run is
		// reloaded by Handle at the next start.
		await _orderedCommandsRepository.Append(command);

		await _channel.Writer.WriteAsync(command);
	}

	public async ValueTask Handle(AgentStartingEvent notification)
	{
		IReadOnlyList<OrderedCommand> orderedCommands = await _orderedCommandsRepository.ReadAll();

		foreach (OrderedCommand orderedCommand in orderedCommands)
		{
			await _channel.Writer.WriteAsync(orderedCommand);
		}

		// The task is stored but not awaited, so Handle returns while the loop keeps running.
		_processingTask = StartProcessing();
	}

	private async Task StartProcessing()
	{
		// When the token is cancelled, ReadAllAsync throws OperationCanceledException, which ends
		// this task outside the per-command try.
		await foreach (OrderedCommand message in _channel.Reader.ReadAllAsync(_applicationStoppingToken.ApplicationStopping))
		{
			if (_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
			{
				_logger.LogInformation("Stopping processing ordered commands");
				return;
			}

			// A command that fails is logged, and the loop goes on with the next one.
			try
			{
				if (!message.IsEligibleForExecution())
				{
					await RemoveNotEligibleCommandFromQueue(message);
					continue;
				}

				// The sleep ends early at shutdown; the command then stays queued for the next start.
				await SleepBeforeQueuedCommandExecution(message);
				if (_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
				{
					continue;
				}

				// The TTL is checked again because the sleep may push the entry past it. For
				// example, an entry enqueued 21550 s earlier with the default TTL passes the first
				// check, is 21650 s old after the 100 s sleep, and is removed.
				if (!message.IsEligibleForExecution())
				{
					await RemoveNotEligibleCommandFromQueue(message);
					continue;
				}

				await ExecuteQueuedCommand(message);
				WaitForQueuedCommandToExit(message);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed executing queued command {ID}", message.Id);
			}
		}
	}

	private async Task RemoveNotEligibleCommandFromQueue(OrderedCommand message)
	{
		_logger.LogDebug("Command {ID} is not eligible for execution, removing from queue", message.Id);
		await _orderedCommandsRepository.Remove(message);
	}

	private async Task SleepBeforeQueuedCommandExecution(OrderedCommand message)
	{
		// The sleep is 100 seconds when the command gives no value.
		var sleepBeforeNextCommand = message.SleepBeforeNextCommandSeconds ?? 100;

		_logger.LogDebug("Waiting {Seconds} before executing queued command {ID}", sleepBeforeNextCommand,
			message.Id);

		await _delayProvider.Delay(TimeSpan.FromSeconds(sleepBeforeNextCommand), _applicationStoppingToken.ApplicationStopping);
	}

	private async Task ExecuteQueuedCommand(OrderedCommand message)
	{
		// The command is removed from storage before it runs, so a crash or restart during
		// execution does not run it again.
		await _orderedCommandsRepository.Remove(message);

		_logger.LogDebug("Executing queued command {ID}", message.Id);

		await message.Command.Execute();
	}

	private void WaitForQueuedCommandToExit(OrderedCommand message)
	{
		// The lookup uses the package name and the ordered command Id; null means there is no
		// tracked execution, so nothing waits.
		var internalExecution =
			_packageExecutionTracker.GetExecution(message.Command.Name, message.Id);

		if (internalExecution is not null)
		{
			// The default is 21600 / 6 = 3600 seconds, one hour.
			var maxSeconds = message.WaitForProcessExitTimeoutSeconds ??
			                 OrderedCommand.DefaultQueueTtlSeconds / 6;

			// This wait blocks the loop synchronously, so the next command waits for this exit or
			// the timeout.
			if (!internalExecution.WaitForExit(TimeSpan.FromSeconds(maxSeconds)))
			{
				_logger.LogError("Command {Id} running more than timeout of {Seconds} seconds, terminating",
					message.Id, maxSeconds);

				if (!_processService.Stop(internalExecution))
				{
					_logger.LogError("Couldn't stop command {Id} , continuing", message.Id);
				}
			}
		}
	}
}
