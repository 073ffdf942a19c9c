/*
 * Wraps X509Certificate2 loading, PEM import and export behind IX509Certificate2 so callers can
 * swap it; provisioning uses it to load bootstrap bytes and turn PEM plus key into PFX bytes.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    public class X509Certificate2Wrapper : IX509Certificate2
    {
        public X509Certificate2 LoadCertificate(string path) => new X509Certificate2(path);
        public X509Certificate2 LoadCertificate(byte[] rawData) => new X509Certificate2(rawData);

        public X509Certificate2 CreateFromPem(ReadOnlySpan<char> certificatePem, ReadOnlySpan<char> privateKey) => X509Certificate2.CreateFromPem(certificatePem, privateKey);
        public byte[] ExportBytes(X509Certificate2 certificate, X509ContentType contentType) => certificate.Export(contentType);
    }
}
