/*
 * Reads a stream into one byte array, buffering it through a temporary MemoryStream unless the
 * stream already is one.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers.Iot.Extensions;

public static class StreamExtensions
{
    public static async Task<byte[]> ReadAllBytesAsync(this Stream stream)
    {
        // ToArray copies the whole buffer, so this path skips the async copy.
        if (stream is MemoryStream ms)
            return ms.ToArray();

        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
    }
}
