/*
 * Picks the IIotSettings for an agent environment by mapping the name through the converter and
 * looking it up among registered settings keyed by their Environment.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class IotSettingsFactory : IIotSettingsFactory
    {
        private readonly Dictionary<string, IIotSettings> _settingsByEnvironment;
        private readonly IAgentToGlobalEnvironmentConverter _environmentConverter;

        public IotSettingsFactory(IEnumerable<IIotSettings> iotSettings, IAgentToGlobalEnvironmentConverter environmentConverter)
        {
            // Registered settings with duplicate Environment values make ToDictionary throw.
            _settingsByEnvironment = iotSettings.ToDictionary(i => i.Environment, i => i);
            _environmentConverter = environmentConverter;
        }

        public IIotSettings GetSettings(string environment)
        {
            var env = _environmentConverter.Convert(environment);
            // For example, "QA" maps to "stage"; a mapped name with no registered settings throws
            // KeyNotFoundException.
            return _settingsByEnvironment[env];
        }
    }
}
