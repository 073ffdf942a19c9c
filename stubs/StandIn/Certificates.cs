// Part of the stand-in servers (see Program.cs): the CA, the server certificate and the command
// signing key.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIn;

internal static class Certificates
{
    public const string CaFile = "standin-ca.crt";

    public static readonly string[] HostNames =
    [
        "agent-api.production.example", "agent-api.stage.example",
        "iot-broker.production.example", "iot-broker.stage.example",
        "downloads.vendor.example", "ps.pndsn.com", "localhost"
    ];

    /// <summary>
    /// The CA and the server certificate it issues for every host name, made once and kept in the
    /// state folder.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string stateFolder)
    {
        var serverPath = Path.Combine(stateFolder, "server.pfx");
        if (File.Exists(serverPath))
        {
            return X509CertificateLoader.LoadPkcs12FromFile(serverPath, null);
        }

        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=CyvaRio stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=CyvaRio stand-in", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var hostName in HostNames)
        {
            names.AddDnsName(hostName);
        }

        names.AddIpAddress(System.Net.IPAddress.Loopback);
        serverRequest.CertificateExtensions.Add(names.Build());
        serverRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        serverRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        serverRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var server = serverRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2),
            RandomNumberGenerator.GetBytes(16));

        Directory.CreateDirectory(stateFolder);
        File.WriteAllText(Path.Combine(stateFolder, CaFile), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(stateFolder, "ca.key"), caKey.ExportPkcs8PrivateKeyPem());
        File.WriteAllBytes(serverPath, server.CopyWithPrivateKey(serverKey).Export(X509ContentType.Pfx));
        return X509CertificateLoader.LoadPkcs12FromFile(serverPath, null);
    }

    /// <summary>
    /// A client certificate the CA issues, for IoT provisioning.
    /// </summary>
    public static (string CertificatePem, string PrivateKeyPem) IssueClientCertificate(string stateFolder, string commonName)
    {
        using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(stateFolder, CaFile)),
            File.ReadAllText(Path.Combine(stateFolder, "ca.key")));
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1),
            RandomNumberGenerator.GetBytes(16));
        return (certificate.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }
}
