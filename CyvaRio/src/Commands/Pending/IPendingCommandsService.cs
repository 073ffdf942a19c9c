/*
 * Runs pending commands on demand, starts or stops polling for them, handles system resume events,
 * and is disposable.
 */
using System;
using System.Threading.Tasks;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.ReturnFromSleep;

namespace CyvaRio.Commands.Pending;

public interface IPendingCommandsService : IHandleNotification<SystemResumedEvent>, IDisposable
{
    ValueTask ExecutePendingCommands();

    void StartPolling();

    void StopPolling();
}
