/*
 * Deletes the packages directory and everything under it, after first stopping running processes
 * whose names contain the name of any package subdirectory, so their files are not held open
 * during deletion. If the directory is absent, nothing happens, and failures are logged rather
 * than thrown.
 */
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Execution.Package
{
    using Infra.FileAbstraction;
    using Infra.ProcessAbstraction;
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    public interface IAgentPackagesManager
    {
        void DeletePackages();
    }
    public class AgentPackagesManager : IAgentPackagesManager
    {
        private readonly IProcessService _processService;
        private readonly IFileLocations _fileLocations;
        private readonly ILogger<AgentPackagesManager> _logger;


        public AgentPackagesManager(IProcessService processService,
                                               IFileLocations fileLocations,
                                               ILogger<AgentPackagesManager> logger)
        {
            _processService = processService;
            _fileLocations = fileLocations;
            _logger = logger;
        }
        /// <summary>
        ///     Deletes old installed packages if they exist, stopping processes still running from them first.
        /// </summary>
        public void DeletePackages()
        {
            if (!Directory.Exists(_fileLocations.Packages))
                return;

            try
            {
                var allPackages = Directory.GetDirectories(_fileLocations.Packages).Select(Path.GetFileName);
                // A process matches when its name contains a package folder name, so folder "A"
                // also matches process "AB". Parallel.ForEach returns only after every Stop call
                // ends, and any failures come back as an AggregateException.
                Parallel.ForEach(_processService.GetProcesses().Where(process => allPackages.Any(package => process.Name.Contains(package))), process => { _processService.Stop(process); });
                Directory.Delete(_fileLocations.Packages, true);
            }
            catch (Exception e)
            {
                // Errors from listing, stopping or deleting end here, so some processes may
                // already be stopped while the directory still exists.
                _logger.LogError(e, "Error deleting old agent packages");
            }
        }
    }
}
