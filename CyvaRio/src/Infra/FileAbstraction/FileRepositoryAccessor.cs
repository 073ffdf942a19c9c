/*
 * Saves objects as JSON files and loads them back, making up to three attempts for each I/O
 * operation with an exponential wait between failures. Save rethrows the last failure. Load gives
 * null for a missing file or directory, and also after three failures.
 */
using System.Collections.Concurrent;
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Serializers;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Infra.FileAbstraction;

public class FileRepositoryAccessor : IFileRepositoryAccessor
{
    private readonly IFile _file;
    private readonly IDelayProvider _delayProvider;
    private readonly IJsonifier _jsonifier;
    private readonly ILogger<FileRepositoryAccessor> _logger;
    private readonly ConcurrentDictionary<string, Lazy<SemaphoreSlim>> _locksByPath;

    public FileRepositoryAccessor(IFile file, IDelayProvider delayProvider, IJsonifier jsonifier, ILogger<FileRepositoryAccessor> logger)
    {
        _file = file;
        _delayProvider = delayProvider;
        _jsonifier = jsonifier;
        _logger = logger;
        _locksByPath = new ConcurrentDictionary<string, Lazy<SemaphoreSlim>>();
    }

    public async ValueTask Save<T>(string path, T repository) where T : class
    {
        // Serialization happens once, before the retry loop, so a serialization error is thrown at
        // once without a retry.
        var content = _jsonifier.Serialize(repository);
        var attempt = 0;
        // Trace: the first failure logs attempt 0 and waits 2 s, and the second waits 4 s. The
        // third failure sets attempt to 3 and is rethrown.
        while (attempt < 3)
        {
            try
            {
                await _file.WriteAll(path, content);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed writing to file: {Path}, attempt:{Attempt}", path, attempt);
                attempt++;
                // The last failure reaches the caller, so an unsaved repository is not taken for saved.
                if (attempt == 3)
                {
                    throw;
                }

                // No token is passed, so DelayProvider uses the application-stopping token and
                // shutdown ends the wait early.
                await _delayProvider.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
            }
        }
    }

    public async ValueTask<T?> Load<T>(string path) where T : class
    {
        var attempt = 0;
        while (attempt < 3)
        {
            try
            {
                // A deserialization error is caught and retried the same way as a read error.
                var fileContent = await _file.ReadAll(path);
                return _jsonifier.Deserialize<T>(fileContent);
            }
            catch (Exception exception)
            {
                // A missing file or directory counts as no stored data. It returns at once with no
                // retry.
                if (exception is FileNotFoundException or DirectoryNotFoundException)
                    return null;
                _logger.LogError(exception, "Failed writing to file: {Path}, attempt:{Attempt}", path, attempt);
                attempt++;
                // The wait also follows the third failure: attempt becomes 3, the wait is 2^3 = 8
                // s, and then the loop exits.
                await _delayProvider.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
            }
        }

        // Reached only after three failures, which look the same to the caller as a missing file.
        return null;
    }
}
