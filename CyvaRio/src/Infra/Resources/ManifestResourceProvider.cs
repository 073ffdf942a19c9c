/*
 * Reads an embedded resource of the given type's assembly fully into a byte array, and throws
 * InvalidOperationException naming the path when it is missing.
 */
namespace CyvaRio.Infra.Resources;

public class ManifestResourceProvider : IManifestResourceProvider
{
    public async ValueTask<byte[]> GetManifestResourceStream(Type type, string path)
    {
        await using var stream = type.Assembly.GetManifestResourceStream(path)
                                 ?? throw new InvalidOperationException($"Embedded resource not found: {path}");
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
    }
}
