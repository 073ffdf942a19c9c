/*
 * Holds the certificate id, PEM text, private key and ownership token parsed from the
 * certificate-create reply.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class CertificateData
    {
        public string CertificateId { get; set; }
        public string CertificatePem { get; set; }
        public string PrivateKey { get; set; }
        public string CertificateOwnershipToken { get; set; }
    }
}
