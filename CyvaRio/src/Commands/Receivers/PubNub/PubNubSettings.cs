/*
 * Plain values handed to the connection factory to build a client.
 */
namespace CyvaRio.Commands.Receivers.PubNub;

public class PubNubSettings
{
    public string SubscribeKey { get; set; }
    public string CustomOrigin { get; set; }
    public int? PresenceTimeout { get; set; }
}
