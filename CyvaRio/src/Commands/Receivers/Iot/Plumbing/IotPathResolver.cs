/*
 * Builds per-environment locations for IoT settings: the configuration file under the data folder
 * and the agent certificate under the certificates folder, each inside a subfolder named after the
 * environment.
 */
using System.IO;
using System.Reflection;
using CyvaRio.Infra.FileAbstraction;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class IotPathResolver : IIotPathResolver
    {
        private readonly IFileLocations _fileLocations;

        public IotPathResolver(IFileLocations fileLocations)
        {
            _fileLocations = fileLocations;
        }

        public string ResolveAgentDataPath(string environment)
        {
            return Path.Combine(_fileLocations.Data, environment, Constants.IotConfigurationFile);
        }

        public string ResolveAgentCertificatePath(string environment)
        {
            return Path.Combine(_fileLocations.Certificates, environment, Constants.AgentCertificateFile);
        }


        /// <summary>
        /// Builds a dotted name from the executing assembly's name, not a filesystem path; for
        /// example, stage gives &lt;assembly
        /// name&gt;.certificates.bootstrap.stage.bootstrap.cert.pfx.
        /// </summary>
        public string ResolveManifestAssemblyPath(string environment)
        {
            return Assembly.GetExecutingAssembly().GetName().Name +
                   ".certificates.bootstrap." + environment + ".bootstrap.cert.pfx";
        }
    }
}
