/*
 * Declares asynchronous initialization from, and reading of, OldAgentSettings, plus synchronous
 * deletion of settings.
 */
using System.Threading.Tasks;

namespace CyvaRio.OldAgentStuff
{
    public interface IOldAgentSettingsManager
    {
        ValueTask Initialize(OldAgentSettings oldAgentSettings);

        ValueTask<OldAgentSettings> ReadSettings();

        void DeleteSettings();
    }
}
