/*
 * Wraps System.IO.File. Async reads and writes get the application-stopping token, so they cancel
 * on shutdown. Writing creates a missing parent directory and tries once more.
 */
using CyvaRio.Infra.Hosting;
using System.Text;

namespace CyvaRio.Infra.FileAbstraction;

internal class FileWrap : IFile
{
    private readonly IApplicationStoppingToken _applicationStoppingToken;

    public FileWrap(IApplicationStoppingToken applicationStoppingToken)
    {
        _applicationStoppingToken = applicationStoppingToken;
    }

    public bool Exists(string path)
    {
        return System.IO.File.Exists(path);
    }

    public async ValueTask<string> ReadAll(string path)
    {
        return await System.IO.File.ReadAllTextAsync(path, _applicationStoppingToken.ApplicationStopping);
    }

    public async ValueTask<byte[]> ReadAllBytes(string path)
    {
        return await System.IO.File.ReadAllBytesAsync(path, _applicationStoppingToken.ApplicationStopping);
    }

    public ValueTask WriteAll(string path, string content)
    {
        // Encoding.UTF8.GetBytes writes no byte-order mark.
        return WriteAll(path, Encoding.UTF8.GetBytes(content));
    }

    public async ValueTask WriteAll(string path, byte[] content)
    {
        try
        {
            // Creates the file, or overwrites it if it already exists.
            await System.IO.File.WriteAllBytesAsync(path, content, _applicationStoppingToken.ApplicationStopping);
        }
        catch (DirectoryNotFoundException)
        {
            // Only one retry is made, so a second failure propagates to the caller.
            await CreateDirectory(path);
            await System.IO.File.WriteAllBytesAsync(path, content, _applicationStoppingToken.ApplicationStopping);
        }
    }

    public void Delete(string path)
    {
        System.IO.File.Delete(path);
    }

    private static ValueTask CreateDirectory(string path)
    {
        var directoryName = Path.GetDirectoryName(path);
        // A root path gives null, so nothing is created and the retry fails again.
        if (directoryName is not null)
            Directory.CreateDirectory(directoryName);
        return ValueTask.CompletedTask;
    }
}
