/*
 * Watches the IoT connection, which can be started or stopped or checked at once with a reason
 * tag. It handles agent start, settings updates and system resume, and is disposable.
 */
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Receivers.Iot;

public interface IIotConnectionWatchdog : IDisposable, IHandleNotification<AgentStartingEvent>,
                                          IHandleNotification<AgentSettingsUpdated>,
                                          IHandleNotification<SystemResumedEvent>
{
    void Start();

    void Stop();

    ValueTask CheckNowAsync(ConnectionCheckReason reason);
}
