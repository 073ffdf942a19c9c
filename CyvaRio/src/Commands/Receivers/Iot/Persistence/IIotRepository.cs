/*
 * Persists IoT state under paths: a pause expiration, the client id a certificate was provisioned
 * for, a bootstrap certificate, and the agent certificate, which can be checked, saved or deleted.
 */
using System;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers.Iot.Persistence;

public interface IIotRepository
{
    ValueTask<DateTime?> GetPauseExpiration(string path);

    ValueTask UpdatePauseExpiration(string path, DateTime expiration);

    ValueTask<string> CertificateProvisionedForClientId(string path);

    ValueTask CertificateProvisionedForClientId(string path, string clientId);

    ValueTask<byte[]> GetBootstrapCertificate(string path);

    bool CertificateExists(string path);

    ValueTask SaveCertificate(string path, byte[] certificate);

    void DeleteCertificate(string path);
}
