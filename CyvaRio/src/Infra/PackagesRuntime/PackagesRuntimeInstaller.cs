/*
 * Makes sure the runtime named by the configuration provider, at its required major version, is
 * installed in the app's own runtime folder. TryEnsureInstalledDotNetRuntimeAsync first lists the
 * installed runtimes by running the provider's listing command against the local dotnet
 * executable. If none matches, it removes old .dotnet folders and the old script from the settings
 * folder, downloads a fresh install script, runs it, and then lists the runtimes again. Failures
 * are logged and become false or an empty list rather than exceptions.
 */
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.Terminal;

namespace CyvaRio.Infra.PackagesRuntime;

public class PackagesRuntimeInstaller : IPackagesRuntimeInstaller
{
    private readonly IFile _file;
    private readonly IFileLocations _fileLocations;
    private readonly ITerminalService _terminalService;
    private readonly IPackagesRuntimeConfigurationProvider _packagesRuntimeConfigurationProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IApplicationStoppingToken _applicationStoppingToken;
    private readonly ILogger _logger;

    /// <summary>
    /// Full path of the install script: the settings folder joined with the provider's script name.
    /// The script is written here on download and deleted here before each reinstall.
    /// </summary>
    private readonly string _dotNetInstallScriptPath;

    public PackagesRuntimeInstaller(ILogger<PackagesRuntimeInstaller> logger, IFile file, IFileLocations fileLocations,
        IPackagesRuntimeConfigurationProvider packagesRuntimeConfigurationProvider, ITerminalService terminalService,
        IHttpClientFactory httpClientFactory, IApplicationStoppingToken applicationStoppingToken)
    {
        _logger = logger;

        _file = file;
        _fileLocations = fileLocations;
        _packagesRuntimeConfigurationProvider = packagesRuntimeConfigurationProvider;
        _httpClientFactory = httpClientFactory;

        _terminalService = terminalService;
        _applicationStoppingToken = applicationStoppingToken;

        _dotNetInstallScriptPath = Path.Combine(_fileLocations.Settings,
            _packagesRuntimeConfigurationProvider.GetInstallationScriptName());
    }

    public async ValueTask<bool> TryEnsureInstalledDotNetRuntimeAsync()
    {
        var isDotNetRuntimeAlreadyInstalled = await IsDotNetRuntimeCurrentlyInstalled();

        if (isDotNetRuntimeAlreadyInstalled)
            return true;

        _logger.LogInformation("Installing .NET runtime {Version} for packages...",
            _packagesRuntimeConfigurationProvider.VersionName);
        // The success flag this returns is not used. The recheck below decides the result, so an
        // install that reports success but leaves no matching runtime still yields false.
        await InstallDotNetRuntime();

        return await IsDotNetRuntimeCurrentlyInstalled();
    }

    public async ValueTask<IEnumerable<ApplicationVersion>> GetInstalledRuntimes()
    {
        // Without the local dotnet executable the listing command cannot run, so the empty list
        // here means "not installed".
        if (!_file.Exists(_fileLocations.DotNetRuntimeExecutable))
        {
            _logger.LogInformation("No .NET runtime found at {RuntimeExecutable}",
                _fileLocations.DotNetRuntimeExecutable);
            
            return [];
        }

        try
        {
            var result = await _terminalService.ExecuteCommandAsync(
                _packagesRuntimeConfigurationProvider.GetInstalledRuntimes(_fileLocations.DotNetRuntimeExecutable),
                _applicationStoppingToken.ApplicationStopping,
                null,
                true,
                TimeSpan.FromSeconds(30));
            
            // Splits the output into lines on the platform newline, dropping blank lines. Each
            // line is read as a name and a version separated by spaces.
            var installedVersions = result.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
           
            var runtimesInstalled = new List<ApplicationVersion>(installedVersions.Length);
            
            foreach (var installedVersion in installedVersions)
            {
                var split = installedVersion.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line such as "Microsoft.NETCore.App 10.0.1 [path]" gives name
                // Microsoft.NETCore.App and version 10.0.1, and later tokens are ignored. A line
                // with fewer than two tokens, or a version that Version.Parse rejects, throws, and
                // the catch below then returns an empty list for the whole call.
                var runtimeName = split[0];
                var runtimeVersion = split[1];
                    
                runtimesInstalled.Add(new ApplicationVersion(runtimeName, Version.Parse(runtimeVersion)));
            }

            return runtimesInstalled;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting installed .NET runtimes");
            return [];
        }
    }

    private async Task<bool> InstallDotNetRuntime()
    {
        try
        {
            // Old runtime folders and the old script are cleared before downloading. A failed
            // deletion is only logged and does not stop the install.
            RemovePreviousNestedDotNetRuntimes();

            var scriptDownloaded = await TryDownloadDotNetInstallScript();

            if (scriptDownloaded)
            {
                return await TryInstallDotNetRuntime();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error installing .NET runtime");
        }

        return false;
    }

    private async Task<bool> TryInstallDotNetRuntime()
    {
        // The provider builds the command from the downloaded script's path and the target folder,
        // which is the app's own runtime folder.
        var installationCommand = _packagesRuntimeConfigurationProvider.GetInstallationScriptCommand(
            _dotNetInstallScriptPath,
            _fileLocations.DotNetRuntime);

        _logger.LogInformation("Installing .NET runtime for packages with command: {InstallationCommand}",
            installationCommand);

        try
        {
            // The stopping token is passed so shutdown can cancel the script run. Any exception
            // from the call is logged below and yields false.
            var installResult = await _terminalService.ExecuteCommandAsync(
                installationCommand,
                _applicationStoppingToken.ApplicationStopping);
            
            _logger.LogDebug("Installation output: {Output}", installResult);

            // e.g. result: Installation finished successfully.
            return installResult?.Contains("Installation finished") ?? false;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error installing .NET runtime");
        }

        return false;
    }

    private async Task<bool> TryDownloadDotNetInstallScript()
    {
        var scriptUrl = _packagesRuntimeConfigurationProvider.GetInstallationScriptUrl();

        _logger.LogInformation("Downloading .NET runtime installation script from {ScriptUrl}",
            scriptUrl);
        try
        {
            // The factory pools the underlying handlers, so disposing this client after its single
            // request does not close the pooled connections.
            using var client = _httpClientFactory.CreateClient();
            var response = await client.GetAsync(scriptUrl, _applicationStoppingToken.ApplicationStopping);

            // A non-success status throws here, so an error response is never written to disk as
            // the script.
            response.EnsureSuccessStatusCode();

            var script = await response.Content.ReadAsStringAsync(_applicationStoppingToken.ApplicationStopping);
            await _file.WriteAll(_dotNetInstallScriptPath, script);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error downloading .NET runtime installation script");
        }

        return false;
    }

    private void RemovePreviousNestedDotNetRuntimes()
    {
        // GetDirectories returns full paths, so the ".dotnet" test below matches anywhere in the
        // path, not just the folder name. Only direct subfolders of the settings folder are
        // checked, and each match is deleted recursively.
        var dotnetFolders = Directory.GetDirectories(_fileLocations.Settings);

        foreach (var dotnetFolder in dotnetFolders)
        {
            if (!dotnetFolder.Contains(".dotnet"))
                continue;

            try
            {
                _logger.LogInformation("Deleting .NET runtime folder {Folder}", dotnetFolder);
                Directory.Delete(dotnetFolder, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Couldn't delete .net runtime folder {Folder}", dotnetFolder);
            }
        }

        if (_file.Exists(_dotNetInstallScriptPath))
        {
            _logger.LogInformation("Deleting .NET runtime installation script {InstallScriptPath}",
                _dotNetInstallScriptPath);

            try
            {
                _file.Delete(_dotNetInstallScriptPath);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e,
                    "Couldn't delete .net runtime installation script {InstallScriptPath}",
                    _dotNetInstallScriptPath);
            }
        }
    }

    private async ValueTask<bool> IsDotNetRuntimeCurrentlyInstalled()
    {
        try
        {
            var installedRuntimes = await GetInstalledRuntimes();
            _logger.LogDebug("Installed .NET runtimes: {Runtimes}", installedRuntimes);
            
            // The name must match exactly, including case, and only the major version is compared.
            // For example, 10.0.1 and 10.2.0 both satisfy version 10, while 9.0.5 does not.
            return installedRuntimes.Any(r =>
                r.Name.Equals(_packagesRuntimeConfigurationProvider.VersionName)
                && r.Version.Major.Equals(_packagesRuntimeConfigurationProvider.VersionNumber));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking .NET runtimes");
            return false;
        }
    }
}
