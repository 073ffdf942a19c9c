/*
 * Reads an embedded manifest resource, found through a type and a path, into a byte array.
 */
namespace CyvaRio.Infra.Resources;

public interface IManifestResourceProvider
{
    ValueTask<byte[]> GetManifestResourceStream(Type type, string path);
}
