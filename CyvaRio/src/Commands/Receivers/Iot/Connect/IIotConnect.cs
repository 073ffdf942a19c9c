/*
 * Ensures a connection, disconnects, and checks connection health for a given reason; it is
 * disposed asynchronously.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers.Iot.Connect;

public interface IIotConnect : IAsyncDisposable
{
    Task<ConnectResult> EnsureConnectedAsync();

    void Disconnect();

    Task<ConnectionHealth> CheckConnectionAsync(ConnectionCheckReason reason);
}
