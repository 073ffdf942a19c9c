/*
 * Syncs agent settings: starts a loop, applies received agent data, syncs on demand, and handles
 * SystemResumedEvent notifications.
 */
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Settings.Models;

namespace CyvaRio.Settings.Sync;

public interface IAgentSettingsSyncService : IHandleNotification<SystemResumedEvent>
{
    Task StartSyncLoop();

    Task UpdateSettings(IAgentDataDto agentDataDto);

    Task SyncNow();
}
