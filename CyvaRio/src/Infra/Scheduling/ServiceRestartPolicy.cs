/*
 * Decides whether another restart may be granted. It reads the granted restart times from a JSON
 * file in the data folder, drops those older than the window, and refuses once three remain. A
 * granted restart is appended and written back before true is returned; any failure while loading
 * or saving refuses.
 */
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Time;

namespace CyvaRio.Infra.Scheduling;

/// <summary>
/// Allows at most MaxRestarts agent restarts within Window. The restarts granted are kept in a file,
/// so the allowance outlasts the restart it grants.
/// </summary>
public class ServiceRestartPolicy : IServiceRestartPolicy
{
    private const int MaxRestarts = 3;
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);

    private readonly IFileRepositoryAccessor _fileRepositoryAccessor;
    private readonly ITimeProvider _timeProvider;
    private readonly ILogger<ServiceRestartPolicy> _logger;
    private readonly string _path;
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public ServiceRestartPolicy(IFileRepositoryAccessor fileRepositoryAccessor, IFileLocations fileLocations,
        ITimeProvider timeProvider, ILogger<ServiceRestartPolicy> logger)
    {
        _fileRepositoryAccessor = fileRepositoryAccessor;
        _timeProvider = timeProvider;
        _logger = logger;
        _path = Path.Combine(fileLocations.Data, "restarts.json");
    }

    public async ValueTask<bool> TryConsumeRestartAllowanceAsync()
    {
        // The semaphore serialises the load, check and save, so two concurrent callers cannot both
        // take the last restart.
        await _semaphore.WaitAsync();
        try
        {
            var now = _timeProvider.GetTime();
            // A missing or null file counts as no restarts. For example, entries 30 h, 5 h and 1 h
            // old leave two within 24 h, so the restart is granted and the file then holds three
            // times.
            var restarts = (await _fileRepositoryAccessor.Load<List<DateTime>>(_path) ?? [])
                .Where(restart => now - restart < Window)
                .ToList();

            if (restarts.Count >= MaxRestarts)
            {
                _logger.LogWarning("Restart refused: {Count} restarts already granted in the last {Window}", restarts.Count, Window);
                return false;
            }

            restarts.Add(now);
            // Expired entries are dropped from the file only here, when a restart is granted and
            // the filtered list is saved.
            await _fileRepositoryAccessor.Save(_path, restarts);
            return true;
        }
        catch (Exception e)
        {
            // A restart that cannot be recorded would not count against the allowance.
            _logger.LogError(e, "Restart refused: the restarts granted could not be saved");
            return false;
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
