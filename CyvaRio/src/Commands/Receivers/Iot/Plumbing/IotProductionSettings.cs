/*
 * Fixed production settings: broker host, port, and paths inside a production subfolder of the
 * data and certificate locations.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class IotProductionSettings : IIotSettings
    {
        public IotProductionSettings(IIotPathResolver iotPathResolver)
        {
            Environment = "production";
            TcpServer = "iot-broker.production.example";
            TcpServerPort = Constants.TcpServerPort;
            // Environment must be assigned before these calls because each path is built from it,
            // giving Certificates/production and Data/production.
            CertificatePath = iotPathResolver.ResolveAgentCertificatePath(Environment);
            DataPath = iotPathResolver.ResolveAgentDataPath(Environment);
            BootstrapCertificateManifestPath = iotPathResolver.ResolveManifestAssemblyPath(Environment);
        }

        public string Environment { get; }
        public string TcpServer { get; }
        public int TcpServerPort { get; }
        public string CertificatePath { get; }
        public string DataPath { get; }
        public string BootstrapCertificateManifestPath { get; }
    }
}
