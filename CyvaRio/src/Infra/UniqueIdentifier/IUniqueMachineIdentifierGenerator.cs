/*
 * Produces a machine identifier string asynchronously.
 */
namespace CyvaRio.Infra.UniqueIdentifier;

public interface IUniqueMachineIdentifierGenerator
{
    ValueTask<string> Generate();
}
