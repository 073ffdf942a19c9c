/*
 * When executed, this command awaits the injected settings sync service's SyncNow. Id is a
 * settable Guid that the class itself never reads.
 */
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Settings.Sync;

namespace CyvaRio.Commands.Execution.Settings;

public class SyncCommand : ICommand
{
	private readonly IAgentSettingsSyncService _syncService;

	public SyncCommand(IAgentSettingsSyncService syncService)
	{
		_syncService = syncService;
	}

	public Guid Id { get; set; }

	public async ValueTask Execute() => await _syncService.SyncNow();
}
