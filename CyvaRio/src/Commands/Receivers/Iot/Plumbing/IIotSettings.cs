/*
 * Read-only IoT settings for one environment: server, port, and the certificate, data and
 * bootstrap manifest paths.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IIotSettings
{
    string Environment { get; }

    string TcpServer { get; }

    int TcpServerPort { get; }

    string CertificatePath { get; }

    string DataPath { get; }

    string BootstrapCertificateManifestPath { get; }
}
