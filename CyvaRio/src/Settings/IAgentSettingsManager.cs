/*
 * Initializes agent settings, with a fromCli flag, and applies settings received later.
 */
using CyvaRio.Settings.Models;

namespace CyvaRio.Settings;

public interface IAgentSettingsManager
{
    ValueTask Initialize(bool fromCli = false);

    ValueTask UpdateSettings(AgentSettingsReceived agentSettingsReceived);
}
