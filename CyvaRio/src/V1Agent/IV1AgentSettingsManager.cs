/*
 * Initializes from given V1AgentSettings, reads them asynchronously, and deletes them.
 */
namespace CyvaRio.V1Agent;

public interface IV1AgentSettingsManager
{
    ValueTask Initialize(V1AgentSettings v1AgentSettings);

    ValueTask<V1AgentSettings> ReadSettings();

    void DeleteSettings();
}
