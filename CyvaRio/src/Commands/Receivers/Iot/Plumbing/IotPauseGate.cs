/*
 * Decides whether an IoT connection may start by reading a stored pause expiration. The settings
 * factory maps the agent environment before DataPath is chosen, and the repository reads the
 * expiration stored under that path.
 */
using System.Threading.Tasks;
using CyvaRio.Commands.Receivers.Iot.Persistence;
using CyvaRio.Infra.Time;
using CyvaRio.Settings;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal sealed class IotPauseGate : IIotPauseGate
    {
        private readonly IIotSettingsFactory _settingsFactory;
        private readonly IIotRepository _repository;
        private readonly IAgentSettings _agentSettings;
        private readonly ITimeProvider _timeProvider;

        public IotPauseGate(
            IIotSettingsFactory settingsFactory,
            IIotRepository repository,
            IAgentSettings agentSettings,
            ITimeProvider timeProvider)
        {
            _settingsFactory = settingsFactory;
            _repository = repository;
            _agentSettings = agentSettings;
            _timeProvider = timeProvider;
        }

        public async ValueTask<bool> ConnectAllowedAsync()
        {
            var dataPath = _settingsFactory.GetSettings(_agentSettings.Environment).DataPath;
            var pauseExpiration = await _repository.GetPauseExpiration(dataPath);
            // No stored pause allows a connection; otherwise a connection is allowed only when the
            // expiration is strictly earlier than now, so an expiration equal to now still blocks.
            return pauseExpiration is null || pauseExpiration < _timeProvider.GetTime();
        }
    }
}
