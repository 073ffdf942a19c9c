using CyvaRio.Apis;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Settings;
using Serilog.Core;

namespace CyvaRio.Commands.Execution.Package.Run;

/// <summary>
/// Builds the arguments of a cross-platform package. The bundled dotnet runs it, so the package dll
/// comes first, then the agent's context as named options, then the command's own arguments.
/// </summary>
public abstract class RunArgumentsFactoryBase : IRunArgumentsFactory
{
    private readonly IAgentSettings _agentSettings;
    private readonly IAgentApi _agentApi;
    private readonly LoggingLevelSwitch _loggingLevelSwitch;
    private readonly IFileLocations _fileLocations;

    protected RunArgumentsFactoryBase(IAgentSettings agentSettings, IAgentApi agentApi,
        LoggingLevelSwitch loggingLevelSwitch, IFileLocations fileLocations)
    {
        _agentSettings = agentSettings;
        _agentApi = agentApi;
        _loggingLevelSwitch = loggingLevelSwitch;
        _fileLocations = fileLocations;
    }

    public virtual string Create(Guid commandId, string packageName, string baseArguments, bool isCrossPlatformPackage)
    {
        var packageDll = _fileLocations.ExePath(packageName, true);
        return $"\"{packageDll}\" --agent-id {_agentSettings.AgentId} --command-id {commandId} " +
               $"--host {_agentApi.Host} --log-level {_loggingLevelSwitch.MinimumLevel} {baseArguments}";
    }
}
