/*
 * Reads recovered settings and writes a recovery copy of the settings, optionally deleting an
 * existing one.
 */
using CyvaRio.Settings.Repository;

namespace CyvaRio.Settings.Recovery;

public interface IAgentSettingsRecovery
{
    AgentRecoveredSettingsDto ReadRecoverySettings();

    void WriteRecoverySettings(AgentSettingsDto settings, bool deleteExisting = false);
}
