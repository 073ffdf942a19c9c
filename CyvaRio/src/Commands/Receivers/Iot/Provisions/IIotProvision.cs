/*
 * Contract for making sure provisioning is done and reporting a ProvisionResult, plus Disconnect
 * and asynchronous disposal.
 */
namespace CyvaRio.Commands.Receivers.Iot.Provisions;

public interface IIotProvision : IAsyncDisposable
{
    Task<ProvisionResult> EnsureProvisionedAsync();

    void Disconnect();
}
