/*
 * Builds the command-line argument string for launching a package. Non-cross-platform packages get
 * a positional list assembled here, while cross-platform packages go to the base factory, which
 * receives the same dependencies.
 */
using CyvaRio.Apis;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Settings;
using Serilog.Core;

namespace CyvaRio.Mac.PlatformImplementations.Commands.Execution.Package;

internal class RunArgumentsFactory : RunArgumentsFactoryBase
{
    /// <summary>
    /// Kept here as well because the non-cross-platform branch reads the agent id and API host
    /// directly.
    /// </summary>
    private readonly IAgentSettings _agentSettings;
    private readonly IAgentApi _agentApi;

    private const string Port = "443";
    private const string Password = "PASSWORD_PLACEHOLDER";

    public RunArgumentsFactory(IAgentSettings agentSettings, IAgentApi agentApi, LoggingLevelSwitch loggingLevelSwitch, IFileLocations fileLocations)
        : base(agentSettings, agentApi, loggingLevelSwitch, fileLocations)
    {
        _agentSettings = agentSettings;
        _agentApi = agentApi;
    }

    public override string Create(Guid commandId, string packageName, string baseArguments, bool isCrossPlatformPackage)
    {
        if (!isCrossPlatformPackage)
            return $"{_agentSettings.AgentId} {commandId} {_agentApi.Host} {Port} {Password} \"{baseArguments}\"";

        return base.Create(commandId, packageName, baseArguments, isCrossPlatformPackage);
    }
}
