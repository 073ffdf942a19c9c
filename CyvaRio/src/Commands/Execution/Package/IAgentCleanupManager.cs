/*
 * Removes the agent's packages, .NET runtime, certificates and data, each through its own call.
 */
namespace CyvaRio.Commands.Execution.Package;

public interface IAgentCleanupManager
{
    void DeletePackages();

    void DeleteDotNetRuntime();

    void DeleteCertificates();

    void DeleteData();
}
