/*
 * Contract for a single subscription: Subscribe takes callbacks for string messages, connection
 * and string errors, while Unsubscribe and Destroy end it.
 */
namespace CyvaRio.Commands.Receivers.PubNub;

public interface IPubnub
{
    bool IsSubscribed { get; }

    string SubscribeKey { get; }

    void Subscribe(Func<string, Task> onMessage, Func<Task> onConnected, Func<string, Task> onError);

    void Unsubscribe();

    void Destroy();
}
