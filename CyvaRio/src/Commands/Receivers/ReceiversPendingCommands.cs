using System.Collections.Concurrent;
using CyvaRio.Commands.Pending;

namespace CyvaRio.Commands.Receivers;

/// <summary>
/// Keeps which registered receivers are connected. While none is, the agent polls for pending
/// commands; a receiver that connects stops the polling and runs what is pending.
/// </summary>
internal class ReceiversPendingCommands : IReceiversPendingCommands
{
    private readonly ConcurrentDictionary<ReceiverType, bool> _connectedReceivers = new();
    private readonly IPendingCommandsService _pendingCommandsService;
    private readonly ILogger<ReceiversPendingCommands> _logger;

    public ReceiversPendingCommands(IPendingCommandsService pendingCommandsService, ILogger<ReceiversPendingCommands> logger)
    {
        _pendingCommandsService = pendingCommandsService;
        _logger = logger;
    }

    public void RegisterReceiver(ReceiverType receiverType)
    {
        _logger.LogDebug("Receiver {Receiver} registered", receiverType);
        StartPollingIfNeeded(receiverType);
    }

    /// <summary>
    /// A message arrived, so a receiver works.
    /// </summary>
    public void StopPolling() => _pendingCommandsService.StopPolling();

    public async Task StopPollingAndExecute(ReceiverType type)
    {
        _connectedReceivers[type] = true;
        _pendingCommandsService.StopPolling();
        await _pendingCommandsService.ExecutePendingCommands();
    }

    public void StartPollingIfNeeded(ReceiverType type)
    {
        _connectedReceivers[type] = false;
        if (!_connectedReceivers.Values.Any(connected => connected))
        {
            _pendingCommandsService.StartPolling();
        }
    }
}
