/*
 * Builds the argument string handed to a package run on Windows. Native packages get a positional
 * string made from the agent settings, the API host and the two constants, while cross-platform
 * packages take the base factory's format.
 */
using CyvaRio.Apis;
using CyvaRio.Commands.Execution.Package.Run;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Settings;
using Serilog.Core;

namespace CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;

internal class RunArgumentsFactory : RunArgumentsFactoryBase
{
    private const string AgentApiPort = "443";
    private const string AgentEnvelopeEncryptionKey = "YOUR_ENVELOPE_ENCRYPTION_KEY";

    private readonly IAgentSettings _agentSettings;
    private readonly IAgentApi _agentApi;

    public RunArgumentsFactory(
        IAgentSettings agentSettings,
        IAgentApi agentApi,
        LoggingLevelSwitch loggingLevelSwitch,
        IFileLocations fileLocations) : base(
            agentSettings,
            agentApi,
            loggingLevelSwitch,
            fileLocations)
    {
        // Both dependencies also go to the base constructor; these copies feed only the
        // native-package branch of Create.
        _agentSettings = agentSettings;
        _agentApi = agentApi;
    }

    public override string Create(Guid commandId, string packageName, string baseArguments, bool isCrossPlatformPackage)
    {
        if (!isCrossPlatformPackage)
        {
            // Positional order is agent id, command id, API host, port, key, then quoted base
            // arguments; native packages read them by position, so the order must stay.
            return $"{_agentSettings.AgentId} {commandId} {_agentApi.Host} {AgentApiPort} {AgentEnvelopeEncryptionKey} \"{baseArguments}\"";
        }

        // The fixed port and key constants never reach cross-platform packages, since they use the
        // base format unchanged.
        return base.Create(commandId, packageName, baseArguments, isCrossPlatformPackage);
    }
}
