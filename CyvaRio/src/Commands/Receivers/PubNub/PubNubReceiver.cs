/*
 * Keeps a PubNub subscription in step with the agent settings and passes each received command to
 * the command handler. Activate builds a connection through the factory, reuses it while the
 * subscribe key is unchanged, subscribes with three callbacks and starts the no-commands interval;
 * Deactivate unsubscribes and stops that interval. A message stops pending-command polling and is
 * deserialized and handled, and then the interval restarts. A connect stops polling and runs
 * pending commands, and an error asks polling to start. When the interval elapses for this
 * receiver type, the connection is destroyed and rebuilt, all through the shared _pubnub field.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Pending;
using CyvaRio.Infra.Serializers;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Receivers.PubNub;

public sealed class PubNubReceiver : BaseReceiver
{
    private readonly IAgentSettings _agentSettings;
    private readonly IReceivedCommandsHandler _commandsHandler;
    private readonly IJsonifier _jsonifier;
    private readonly INoCommandsIntervalService _commandInterval;
    private readonly ILogger<PubNubReceiver> _logger;
    private readonly IPubnubConnectionFactory _pubnubConnectionFactory;
    private readonly IReceiversPendingCommands _receiversPendingCommands;
    /// <summary>
    /// Current connection: null until Activate creates one and again after DestroyPubNub; Activate
    /// reuses it unless the subscribe key has changed.
    /// </summary>
    private IPubnub _pubnub;

    public PubNubReceiver(IAgentSettings agentSettings,
        IPubnubConnectionFactory pubnubConnectionFactory,
        IReceivedCommandsHandler commandsHandler,
        ILogger<PubNubReceiver> logger,
        IReceiversPendingCommands receiversPendingCommands,
        IJsonifier jsonifier,
        INoCommandsIntervalService commandInterval) : base(receiversPendingCommands, ReceiverType.Pubnub)
    {
        _agentSettings = agentSettings;
        _pubnubConnectionFactory = pubnubConnectionFactory;
        _commandsHandler = commandsHandler;
        _logger = logger;
        _receiversPendingCommands = receiversPendingCommands;
        _jsonifier = jsonifier;
        _commandInterval = commandInterval;
    }

    public override async ValueTask Handle(AgentStartingEvent notification)
    {
        if (_agentSettings.Status == AgentStatus.Active)
        {
            await Activate();
        }
    }

    public override async ValueTask Handle(AgentSettingsUpdated notification)
    {
        // A null settings object gives a null status and falls to default, as does any status
        // other than Active or NotActive, so nothing changes.
        switch (_agentSettings?.Status)
        {
            case AgentStatus.Active:
                await Activate();
                break;
            case AgentStatus.NotActive:
                await Deactivate();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// If no messages are received in the configured no-commands interval,
    /// kill the current Pubnub connection and resubscribe.
    /// </summary>
    public override ValueTask Handle(NoCommandsIntervalElapsedEvent notification)
    {
        // Events that name another receiver type are ignored, so only the Pubnub elapsed event
        // restarts this connection.
        if (notification.Receiver != Type)
        {
            return ValueTask.CompletedTask;
        }

        _logger.LogInformation("No PubNub messages received in the no-commands interval, restarting PubNub");
        return RestartPubNub();
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(CommandDto))]
    private async Task OnMessage(string message)
    {
        _logger.LogInformation("Pubnub received message: {Message}", message);
        // Polling is stopped before deserializing, so it stops even when the message yields no
        // command.
        _receiversPendingCommands.StopPolling();

        var command = _jsonifier.Deserialize<CommandDto>(message);
        // The early return also skips the interval restart, so an unusable message does not reset
        // the no-commands timer.
        if (command == null)
        {
            return;
        }

        await _commandsHandler.Handle(command);
        // Restarting after the handler finishes makes the timer count from the last handled
        // command.
        _commandInterval.RestartInterval(Type);
    }

    private async Task OnConnected()
    {
        _logger.LogInformation("Pubnub connected");
        await _receiversPendingCommands.StopPollingAndExecute(Type);
    }

    private Task OnError(string error)
    {
        _logger.LogError("Unexpected error while subscribing to PubNub. Error - {Error}", error);
        // Polling is asked to start so that commands can still arrive while the PubNub
        // subscription fails.
        _receiversPendingCommands.StartPollingIfNeeded(Type);
        return Task.CompletedTask;
    }

    private ValueTask Deactivate()
    {
        // A null connection counts as not subscribed. The interval stops only when an unsubscribe
        // actually happens, and the connection object is kept for a later Activate.
        if (_pubnub?.IsSubscribed ?? false)
        {
            _pubnub.Unsubscribe();
            _commandInterval.StopInterval(Type);
        }

        return ValueTask.CompletedTask;
    }

    private ValueTask Activate()
    {
        var pubNubSettings = _agentSettings.PubnubSettings;
        var subscribeKey = pubNubSettings?.SubscribeKey;
        // Without a subscribe key nothing is created or subscribed, and the interval is not
        // started.
        if (subscribeKey == null)
        {
            return ValueTask.CompletedTask;
        }

        // A changed key needs a new client; destroying it here leaves the field null, so the ??=
        // below creates a fresh connection.
        if (_pubnub != null && _pubnub.SubscribeKey != subscribeKey)
        {
            DestroyPubNub();
        }

        var settings = new PubNubSettings
        {
            SubscribeKey = subscribeKey,
            CustomOrigin = ValidateCustomOrigin(pubNubSettings.CustomOrigin),
            PresenceTimeout = pubNubSettings.PresenceTimeout
        };
        // Created only when no connection exists, so repeated Activate calls with the same key
        // reuse the client.
        _pubnub ??= _pubnubConnectionFactory.Create(_agentSettings.AgentId.ToString(), settings);

        // The wrapper adds a new listener on each Subscribe call, so this guard keeps one listener
        // per client.
        if (!_pubnub.IsSubscribed)
        {
            _pubnub.Subscribe(OnMessage, OnConnected, OnError);
        }

        // Runs on every Activate, including when the connection was already subscribed.
        _commandInterval.StartInterval(Type);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Destroys the current Pubnub connection and creates and subscribes a new one.
    /// </summary>
    private async ValueTask RestartPubNub()
    {
        // Destroying first leaves _pubnub null, so Activate builds and subscribes a new connection
        // whenever a subscribe key is configured.
        DestroyPubNub();
        await Activate();
    }

    /// <inheritdoc />
    public override ValueTask ConnectAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask DisconnectAsync(TimeSpan pauseTime)
    {
        return ValueTask.CompletedTask;
    }

    public void DestroyPubNub()
    {
        // Nulling the field makes the next Activate create a new connection instead of reusing the
        // destroyed one.
        _pubnub?.Destroy();
        _pubnub = null;
    }

    private string ValidateCustomOrigin(string customOrigin)
    {
        // The origin must be a bare host under pubnubapi.com, without a scheme.

        if (string.IsNullOrWhiteSpace(customOrigin))
        {
            return null;
        }
        // Prefixing a scheme lets Uri parse the bare host, so that its Host can be checked.
        var isOriginValid = Uri.TryCreate("https://" + customOrigin, UriKind.Absolute, out var uriOrigin);

        // The suffix is 14 characters, so the host must be longer and carry a label before it; for
        // example, "ps.pubnubapi.com" (16 characters) passes.
        if (!isOriginValid || !uriOrigin.Host.EndsWith(".pubnubapi.com", StringComparison.OrdinalIgnoreCase) ||
            uriOrigin.Host.Length <= ".pubnubapi.com".Length)
        {
            _logger.LogError("Invalid PubNub custom origin '{CustomOrigin}'", customOrigin);
            // An invalid origin becomes null, so the settings carry no custom origin rather than
            // failing activation.
            return null;
        }

        _logger.LogInformation("Using custom PubNub origin: {CustomOrigin}", customOrigin);
        return customOrigin;
    }
}
