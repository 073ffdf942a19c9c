/*
 * Builds an IPubnub for one channel from the given PubNubSettings.
 */
namespace CyvaRio.Commands.Receivers.PubNub;

public interface IPubnubConnectionFactory
{
    public IPubnub Create(string channel, PubNubSettings settings);
}
