/*
 * Adapts the PubnubApi client to IPubnub by turning its listener callbacks into the receiver's
 * message, connected and error delegates. Subscribe registers one listener and then subscribes to
 * two channels: the client's UserId and the agent's account id. IsSubscribed reflects only the
 * local Subscribe and Unsubscribe calls, not the live connection state. Destroy unsubscribes
 * before destroying the client, and it logs a failure rather than throwing it.
 */
using System;
using System.Threading.Tasks;
using CyvaRio.Settings;
using Microsoft.Extensions.Logging;
using PubnubApi;

namespace CyvaRio.Commands.Receivers.PubNub;

public sealed class PubnubWrapper : IPubnub
{
    private readonly Pubnub _pubnub;
    private readonly IAgentSettings _agentSettings;
    private readonly ILogger<PubnubWrapper> _logger;

    public PubnubWrapper(Pubnub pubnub, IAgentSettings agentSettings, ILogger<PubnubWrapper> logger)
    {
        _pubnub = pubnub;
        _agentSettings = agentSettings;
        _logger = logger;
    }

    public void Destroy()
    {
        try
        {
            Unsubscribe();
            _pubnub?.Destroy();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error destroying pubnub");
        }
    }

    public bool IsSubscribed { get; private set; }
    /// <summary>
    /// Read from the client configuration; the receiver compares it with the settings to decide
    /// whether to rebuild.
    /// </summary>
    public string SubscribeKey => _pubnub.PNConfig.SubscribeKey;

    public void Subscribe(Func<string, Task> onMessage, Func<Task> onConnected, Func<string, Task> onError)
    {
        // Each callback blocks on its async delegate with GetAwaiter().GetResult(), so the
        // PubnubApi callback thread waits for the receiver to finish, and any exception the
        // delegate throws is rethrown inside the callback.
        _pubnub.AddListener(new SubscribeCallbackExt((p, result) =>
            {
                // ToString hands the receiver the payload as text for it to deserialize.
                var message = result.Message.ToString();
                onMessage(message).GetAwaiter().GetResult();
            },
            (p, presence) => { },
            (p, status) =>
            {
                if (status.Error)
                {
                    onError(
                            $"pnStatus Error: {status.Error}, Category: {status.Category}, StatusCode: {status.StatusCode}, Operation: {status.Operation}, " +
                            $"ErrorData.Information: {status.ErrorData?.Information}, Throwable.Message: {status.ErrorData?.Throwable?.Message} ")
                        .GetAwaiter()
                        .GetResult();
                    // The early return means an error status never also triggers onConnected.
                    return;
                }

                // Both the first connect and each reconnect call onConnected, so pending commands
                // run again after every reconnect.
                var shouldReconnect = status.Category is PNStatusCategory.PNConnectedCategory or PNStatusCategory.PNReconnectedCategory;
                if (shouldReconnect)
                {
                    onConnected().GetAwaiter().GetResult();
                }
            }));

        _pubnub.Subscribe<string>().Channels(new[] { _pubnub.PNConfig.UserId.ToString(), _agentSettings.AccountId }).Execute();
        // Set right after Execute, before any connected status has arrived.
        IsSubscribed = true;

        _logger.LogInformation("Pubnub subscribed on channels: {Channel1}, {Channel2}", _pubnub.PNConfig.UserId.ToString(), _agentSettings.AccountId);
    }

    public void Unsubscribe()
    {
        _logger.LogDebug("Unsubscribing from all Pubnub channels");
        _pubnub.UnsubscribeAll<string>();

        IsSubscribed = false;
    }
}
