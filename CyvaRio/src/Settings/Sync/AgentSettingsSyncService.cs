/*
 * Keeps the local agent settings in step with the server by calling the agent sync API every 12
 * hours. It also syncs after a system resume when the last successful sync is 12 or more hours
 * old, or there has been none. Each good response is mapped to an AgentSettingsReceived, passed to
 * the settings manager, and the success time recorded. That time is a tick count read and written
 * with Interlocked, because the loop, SyncNow and resume notifications may run on different
 * threads.
 */
using System.Threading.Tasks;
using CyvaRio.Apis;
using CyvaRio.Infra.Communication;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Infra.Time;
using CyvaRio.Settings.Models;

namespace CyvaRio.Settings.Sync
{
    public class AgentSettingsSyncService : IAgentSettingsSyncService, IHandleNotification<SystemResumedEvent>
    {
        /// <summary>
        /// Zero means no successful sync yet. A DateTime? cannot be read or written atomically, so
        /// only its ticks are stored.
        /// </summary>
        private long _lastSuccessfulSyncTimeTicks;
        private const int SyncIntervalHours = 12;
        private readonly IAgentApi _agentApi;
        private readonly IAgentSettingsManager _agentSettingsManager;
        private readonly IDelayProvider _delayProvider;
        private readonly IApplicationStoppingToken _applicationStoppingToken;
        private readonly ITimeProvider _timeProvider;
        private readonly ILogger<AgentSettingsSyncService> _logger;

        public AgentSettingsSyncService(IAgentApi agentApi,
            IAgentSettingsManager agentSettingsManager,
            IDelayProvider delayProvider,
            IApplicationStoppingToken applicationStoppingToken,
            ITimeProvider timeProvider,
            ILogger<AgentSettingsSyncService> logger)
        {
            _agentApi = agentApi;
            _agentSettingsManager = agentSettingsManager;
            _delayProvider = delayProvider;
            _applicationStoppingToken = applicationStoppingToken;
            _timeProvider = timeProvider;
            _logger = logger;
        }

        private DateTime? GetLastSuccessfulSyncTime()
        {
            var ticks = Interlocked.Read(ref _lastSuccessfulSyncTimeTicks);
            // The stored kind is not kept; the ticks are always read back as UTC.
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }

        private void SetLastSuccessfulSyncTime(DateTime syncTime)
        {
            Interlocked.Exchange(ref _lastSuccessfulSyncTimeTicks, syncTime.Ticks);
        }

        public Task SyncNow()
        {
            return SyncSettingsFile();
        }

        private async Task SyncSettingsFile()
        {
            _logger.LogInformation("Calling agent sync");

            var agentResponse = await _agentApi.Sync();

            // A failed or empty response is only logged and the last-success time stays unchanged,
            // so a resume soon after still triggers a sync.
            if (agentResponse.Status != ResponseStatus.Ok ||
                agentResponse.Value == null)
            {
                _logger.LogError("Error from agent sync");
                return;
            }

            // UpdateSettings already records the time; the second set just stamps it again.
            await UpdateSettings(agentResponse.Value);
            SetLastSuccessfulSyncTime(_timeProvider.GetTime());
        }

        /// <summary>
        /// Also counts as a successful sync, so settings applied through this method postpone the
        /// next resume-triggered sync too.
        /// </summary>
        public async Task UpdateSettings(IAgentDataDto agentDataDto)
        {
            var agentSettingsReceived = new AgentSettingsReceived
            {
                Status = agentDataDto.Status,
                RecurringCommands = agentDataDto.RecurringCommands,
                PubNubSettings = agentDataDto.PubNubSettings,
                CommandsSignaturePublicKey = agentDataDto.CommandsSignaturePublicKey,
                Environment = agentDataDto.Environment,
                LogVerbosity = agentDataDto.LogVerbosity,
                CustomerId = agentDataDto.CustomerId,
                FolderId = agentDataDto.FolderId,
                IotWatchdogEnabled = agentDataDto.IotWatchdogEnabled,
                UninstallPreventionEnabled = agentDataDto.UninstallPreventionEnabled
            };

            await _agentSettingsManager.UpdateSettings(agentSettingsReceived);
            SetLastSuccessfulSyncTime(_timeProvider.GetTime());
        }

        public async Task StartSyncLoop()
        {
            var syncInterval = TimeSpan.FromHours(SyncIntervalHours);

            // The delay comes first, so this loop's first sync runs 12 hours after start. Each
            // interval counts from the end of the previous sync, and resume-triggered syncs do not
            // reset the wait.
            while (!_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
            {
                await _delayProvider.Delay(syncInterval, _applicationStoppingToken.ApplicationStopping);

                // Stops a sync from starting when shutdown began during the wait.
                if (_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
                {
                    _logger.LogInformation("Agent sync loop canceled");
                    return;
                }

                // An exception thrown by the sync, for example from the API call, is not caught
                // here and ends the loop.
                await SyncSettingsFile();
            }
        }

        public async ValueTask Handle(SystemResumedEvent notification)
        {
            var lastSuccessfulSyncTime = GetLastSuccessfulSyncTime();

            // Example: a last success at 08:00 and a resume at 19:30 give 11.5 hours, so the sync
            // is skipped; a resume at 20:00 gives exactly 12 and syncs.
            if (lastSuccessfulSyncTime is null || (_timeProvider.GetTime() - lastSuccessfulSyncTime.Value).TotalHours >= SyncIntervalHours)
            {
                await SyncSettingsFile();
            }
            else
            {
                _logger.LogDebug("Skipping sync - less than {SyncIntervalHours} hours since last successful sync", SyncIntervalHours);
            }
        }
    }
}
