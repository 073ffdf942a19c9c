/*
 * Builds the certificates the tests use: an in-memory CA that issues short-lived client
 * certificates, standalone self-signed PFX bytes, and a self-signed server certificate for
 * HostNames that is kept on disk in TrustFolder. The CA and the server certificate are each made
 * once per process through their Lazy fields, and the module initializer forces the server
 * certificate before any test runs. The first call to Issue also creates the CA. The saved server
 * certificate is reused across runs while it still fits.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyvaRio.Tests;

/// <summary>
/// A test CA and the certificates it issues, and a server certificate for localhost, the agent API hosts and PubNub's that is trusted
/// as its own root (a root is not checked for revocation).
/// </summary>
internal static class TestCertificates
{
    private static readonly Lazy<X509Certificate2> LazyCa = new(() => CreateCa("CyvaRio test CA"));
    private static readonly Lazy<X509Certificate2> LazyLocalhost = new(CreateTrustedLocalhost);

    public static X509Certificate2 Ca => LazyCa.Value;

    public static X509Certificate2 Localhost => LazyLocalhost.Value;

    private const string TrustFolder = "/tmp/cyvario-tests-trust";

    private static readonly string[] HostNames = ["localhost", "agent-api.production.example", "agent-api.stage.example", "ps.pndsn.com"];

    public static X509Certificate2 Issue(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // OID 1.3.6.1.5.5.7.3.2 is the client-authentication usage, so issued certificates serve
        // the client side of TLS.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));

        // The window from one day back to 30 days ahead lies inside the CA's window from two days
        // back to 60 days ahead, as CertificateRequest.Create requires. The random 16-byte serial
        // number keeps issued certificates distinct.
        using var certificate = request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30),
            RandomNumberGenerator.GetBytes(16));
        // The round trip through PFX gives the returned certificate its own private key, since key
        // and certificate are disposed when the method returns.
        return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
    }

    public static byte[] SelfSignedPfx(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // This certificate has no extensions and no issuer but itself, so it chains to no test
        // root; the PFX has no password.
        return certificate.Export(X509ContentType.Pfx);
    }

    private static X509Certificate2 CreateCa(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with no path-length limit, so Issue can sign with it.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(60));
    }

    /// <summary>
    /// Made before any test runs, since the process reads its trusted certificates once, at the
    /// first TLS handshake; kept for later runs for the same reason.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TrustLocalhost() => _ = LazyLocalhost.Value;

    private static X509Certificate2 CreateTrustedLocalhost()
    {
        var pfxPath = Path.Combine(TrustFolder, "localhost.pfx");
        if (File.Exists(pfxPath))
        {
            var kept = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
            // Kept only while it stays valid for more than another day and matches every host in
            // HostNames, so a host added to the list forces a new certificate.
            if (kept.NotAfter > DateTime.Now.AddDays(1) && HostNames.All(hostName => kept.MatchesHostname(hostName)))
                return kept;
        }

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var hostName in HostNames)
            names.AddDnsName(hostName);
        request.CertificateExtensions.Add(names.Build());
        // OID 1.3.6.1.5.5.7.3.1 is the server-authentication usage.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(60));

        // test.runsettings adds this folder to the trusted certificate folders of the test process.
        Directory.CreateDirectory(TrustFolder);
        File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(TrustFolder, "localhost.pem"), created.ExportCertificatePem());
        // Loaded again from the saved file, because created is disposed when the method returns.
        return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
    }
}
