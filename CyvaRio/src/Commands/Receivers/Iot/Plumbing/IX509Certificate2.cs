/*
 * Declares how certificates are loaded from a file path or raw bytes, built from PEM certificate
 * and private-key text, and exported to bytes in a chosen content type.
 */
using System.Security.Cryptography.X509Certificates;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IX509Certificate2
{
    X509Certificate2 LoadCertificate(string path);

    X509Certificate2 LoadCertificate(byte[] rawData);

    X509Certificate2 CreateFromPem(ReadOnlySpan<char> certificatePem, ReadOnlySpan<char> privateKey);

    byte[] ExportBytes(X509Certificate2 certificate, X509ContentType contentType);
}
