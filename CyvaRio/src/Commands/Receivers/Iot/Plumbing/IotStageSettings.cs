/*
 * Fixed stage settings: broker host, port, and paths inside a stage subfolder of the data and
 * certificate locations.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class IotStageSettings : IIotSettings
    {
        public IotStageSettings(IIotPathResolver iotPathResolver)
        {
            Environment = "stage";
            TcpServer = "iot-broker.stage.example";
            TcpServerPort = Constants.TcpServerPort;
            // Environment must be assigned before these calls because each path is built from it,
            // giving Certificates/stage and Data/stage.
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
