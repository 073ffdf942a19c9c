/*
 * Stores agent settings: reads them, writes them with an option to delete the existing backup, and
 * checks whether they exist.
 */
namespace CyvaRio.Settings.Repository;

public interface IAgentSettingsRepository
{
    ValueTask<AgentSettingsDto> Read();

    Task Write(AgentSettingsDto settings, bool deleteExistingBackup = false);

    bool IsSettingsExists();
}
