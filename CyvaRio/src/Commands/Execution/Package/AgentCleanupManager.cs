/*
 * Deletes the agent's on-disk folders, each at a path taken from the file locations service. The
 * certificates, data and runtime folders share one helper that deletes recursively and logs
 * instead of throwing. For the packages folder, the processes running from it are stopped in
 * parallel first, so their files are no longer in use when the recursive delete runs.
 */
using CyvaRio.Infra.ProcessAbstraction;
using CyvaRio.Infra.FileAbstraction;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Execution.Package;

public class AgentCleanupManager(IProcessService processService, IFileLocations fileLocations, ILogger<AgentCleanupManager> logger) : IAgentCleanupManager
{
    private readonly IProcessService _processService = processService;
    private readonly IFileLocations _fileLocations = fileLocations;
    private readonly ILogger<AgentCleanupManager> _logger = logger;

    public void DeleteCertificates()
    {
        RemoveFolder(_fileLocations.Certificates);
    }

    public void DeleteData()
    {
        RemoveFolder(_fileLocations.Data);
    }

    public void DeleteDotNetRuntime()
    {
        RemoveFolder(_fileLocations.DotNetRuntime);
    }

    public void DeletePackages()
    {
        // A missing packages folder leaves nothing to stop or delete, so this returns without
        // logging.
        if (!Directory.Exists(_fileLocations.Packages))
        {
            return;
        }

        // A process is stopped when its name contains any package folder name, so a folder "abc"
        // matches a process "abc-worker". If any Stop call throws, Parallel.ForEach raises an
        // AggregateException, the catch logs it and the folder is left on disk.
        try
        {
            // The package folder names, which a package's processes carry in their names.
            var allPackages = Directory
                              .GetDirectories(_fileLocations.Packages)
                              .Select(Path.GetFileName);

            // Goes threw all running processes and delete the ones that run from packages folder
            // (kills the processes then delete their file to prevent file in use error)
            Parallel.ForEach(_processService
                                          .GetProcesses()
                                          .Where(process =>
                                              allPackages
                                                  .Any(package =>
                                                      process.Name.Contains(package!)))
                , process =>
                {
                    _processService.Stop(process);
                });

            // This runs only after every matching Stop has returned, because Parallel.ForEach
            // blocks until all of them finish.
            Directory.Delete(_fileLocations.Packages, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting old agent packages");
        }
    }

    /// <summary>
    /// A missing folder is logged at debug level and a failed delete is logged as an error, so
    /// callers never get an exception.
    /// </summary>
    private void RemoveFolder(string folder)
    {
        if (Directory.Exists(folder))
        {
            try
            {
                Directory.Delete(folder, true);
                _logger.LogDebug("Removed folder: {Folder}", folder);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove folder: {Folder}", folder);
            }
        }
        else
        {
            _logger.LogDebug("Folder does not exist: {Folder}", folder);
        }
    }
}
