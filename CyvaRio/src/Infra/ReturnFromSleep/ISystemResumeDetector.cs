/*
 * Detector with Start, Stop and Dispose, which also handles AgentSettingsUpdated notifications.
 */
using CyvaRio.Infra.Eventing;
using CyvaRio.Settings.Models;


namespace CyvaRio.Infra.ReturnFromSleep;

public interface ISystemResumeDetector : IHandleNotification<AgentSettingsUpdated>, IDisposable
{
    void Start();

    void Stop();
}
