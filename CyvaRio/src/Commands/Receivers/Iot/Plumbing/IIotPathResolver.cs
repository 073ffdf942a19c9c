/*
 * Resolves per-environment paths for agent data, the agent certificate and the manifest assembly.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IIotPathResolver
{
    string ResolveAgentDataPath(string environment);

    string ResolveAgentCertificatePath(string environment);

    string ResolveManifestAssemblyPath(string environment);
}
