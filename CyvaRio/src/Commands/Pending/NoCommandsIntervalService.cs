/*
 * Raises alerts when no command arrives for a while. Each ReceiverType value gets its own 12-hour
 * repeating timer that publishes NoCommandsIntervalElapsedEvent for that receiver. One shared
 * 11.5-hour timer asks the agent API for a ping. Callers restart a receiver's timer, together with
 * the shared one, and can stop or start them per receiver, with a lock keeping these changes from
 * interleaving.
 */
using CyvaRio.Apis;
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Models;
using CyvaRio.Infra.Eventing;
using CyvaRio.Commands.Receivers;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace CyvaRio.Commands.Pending;

public sealed class NoCommandsIntervalService : INoCommandsIntervalService, IDisposable
{
	private readonly IReadOnlyDictionary<ReceiverType, Timer> _noCommandsReceivedTimers;
	private readonly Timer _noCommandsReceivedPingTimer;
	private readonly ILogger<NoCommandsIntervalService> _logger;
	private readonly IAgentApi _agentApi;
	private readonly IEventAggregator _eventAggregator;
	private const double NoCommandsReceivedIntervalHours = 12;
	private const double NoCommandsReceivedPingIntervalHours = 11.5;
	private readonly object _lock = new();

	public NoCommandsIntervalService(ILogger<NoCommandsIntervalService> logger, IAgentApi agentApi,
		IEventAggregator eventAggregator)
	{
		_logger = logger;
		_agentApi = agentApi;
		_eventAggregator = eventAggregator;

		// Every timer starts enabled in the constructor, before any StartInterval call.
		_noCommandsReceivedTimers = Enum.GetValues<ReceiverType>()
			.ToDictionary(receiver => receiver, CreateReceiverTimer);

		_noCommandsReceivedPingTimer = new Timer(TimeSpan.FromHours(NoCommandsReceivedPingIntervalHours).TotalMilliseconds)
		{
			AutoReset = true, Enabled = true
		};

		// Elapsed runs on a thread-pool thread and the lambda is async void, so both handlers
		// catch their own exceptions.
		_noCommandsReceivedPingTimer.Elapsed += async (_, _) => await OnPingTimerElapsed();
	}

	public void RestartInterval(ReceiverType receiver)
	{
		lock (_lock)
		{
			var timer = _noCommandsReceivedTimers[receiver];
			timer.Stop();
			// Stop then Start resets the countdown to the full interval, so the event needs 12
			// hours without a restart.
			timer.Start();

			// The ping timer is reset too, so activity on any receiver delays the ping.
			_noCommandsReceivedPingTimer.Stop();
			_noCommandsReceivedPingTimer.Start();
		}
	}

	public void StopInterval(ReceiverType receiver)
	{
		lock (_lock)
		{
			_noCommandsReceivedTimers[receiver].Stop();

			// The ping timer stops only when every receiver timer is disabled; while one is still
			// enabled, it keeps running.
			if (_noCommandsReceivedTimers.Values.All(t => !t.Enabled))
			{
				_noCommandsReceivedPingTimer.Stop();
			}
		}
	}

	public void StartInterval(ReceiverType receiver)
	{
		lock (_lock)
		{
			_noCommandsReceivedTimers[receiver].Start();
			_noCommandsReceivedPingTimer.Start();
		}
	}

	public void Dispose()
	{
		foreach (var timer in _noCommandsReceivedTimers.Values)
		{
			timer.Dispose();
		}

		_noCommandsReceivedPingTimer.Dispose();
	}

	private Timer CreateReceiverTimer(ReceiverType receiver)
	{
		var timer = new Timer(TimeSpan.FromHours(NoCommandsReceivedIntervalHours).TotalMilliseconds)
		{
			AutoReset = true, Enabled = true
		};

		// With AutoReset, the event repeats every 12 hours until the timer is restarted or
		// stopped.
		timer.Elapsed += async (_, _) => await OnReconnectTimerElapsed(receiver);

		return timer;
	}

	private async Task OnPingTimerElapsed()
	{
		try
		{
			_logger.LogInformation(
				"Agent didn't receive command in {NoCommandsReceivedPingIntervalHours} hours. Sending ping.",
				NoCommandsReceivedPingIntervalHours);

			await _agentApi.RequestPing();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to request ping.");
		}
	}

	private async Task OnReconnectTimerElapsed(ReceiverType receiver)
	{
		try
		{
			_logger.LogInformation(
				"Agent didn't receive command via {Receiver} in {NoCommandsReceivedIntervalHours} hours.", receiver,
				NoCommandsReceivedIntervalHours);

			await _eventAggregator.Publish(new NoCommandsIntervalElapsedEvent(receiver));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to publish NoCommandsIntervalElapsedEvent for {Receiver}.", receiver);
		}
	}
}
