/*
 * Returns a new random GUID string on each call; it is never null and is not derived from any
 * machine property.
 */
using CyvaRio.Infra.UniqueIdentifier;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Identity
{
    internal class WindowsUniqueMachineIdentifierGenerator : IUniqueMachineIdentifierGenerator
    {
        public ValueTask<string?> Generate()
        {
            return ValueTask.FromResult<string?>(Guid.NewGuid().ToString());
        }
    }
}
