/*
 * Keeps two IoT settings in one JSON record per file path: the pause expiration and the client id
 * a certificate was provisioned for. It also handles certificate files and an embedded bootstrap
 * certificate. Each update reads the record, changes one field and writes it back, so the other
 * field survives. A missing or unreadable file starts a fresh record. The client id is encrypted
 * before storage and decrypted on read. Read and Write log failures and swallow them, so callers
 * see null, an empty string, or a change that silently did not save.
 */
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Resources;
using CyvaRio.Infra.Serializers;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers.Iot.Persistence;

internal class IotRepository : IIotRepository
{
    private readonly IFile _fileWrapper;
    private readonly IJsonifier _jsonifier;
    private readonly ILogger<IotRepository> _logger;
    private readonly ICryptographer _cryptographer;
    private readonly IManifestResourceProvider _manifestResourceProvider;
    public IotRepository(ILogger<IotRepository> logger, IFile fileWrapper, IJsonifier jsonifier, ICryptographer cryptographer, IManifestResourceProvider manifestResourceProvider)
    {
        _logger = logger;
        _fileWrapper = fileWrapper;
        _jsonifier = jsonifier;
        _cryptographer = cryptographer;
        _manifestResourceProvider = manifestResourceProvider;
    }

    /// <summary>
    /// Null when the file can't be read or holds no expiration.
    /// </summary>
    public async ValueTask<DateTime?> GetPauseExpiration(string path)
    {
        var configs = await Read(path);
        return configs?.PauseExpiration;
    }

    public async ValueTask UpdatePauseExpiration(string path, DateTime expiration)
    {
        // Starting from the stored record keeps the client id intact; a blank record is used only
        // when Read yields null.
        var configs = await Read(path) ?? new Configs();

        configs.PauseExpiration = expiration;
        await Write(path, configs);
    }

    /// <summary>
    /// Returns an empty string, not null, when no client id is stored or the file can't be read.
    /// </summary>
    public async ValueTask<string> CertificateProvisionedForClientId(string path)
    {
        var configs = await Read(path);
        return configs?.CertificateProvisionedForClientId != null ? _cryptographer.Decrypt(configs.CertificateProvisionedForClientId) : string.Empty;
    }

    /// <summary>
    /// This overload stores the id, encrypted, and leaves the pause expiration as it was.
    /// </summary>
    public async ValueTask CertificateProvisionedForClientId(string path, string clientId)
    {
        var configs = await Read(path) ?? new Configs();

        configs.CertificateProvisionedForClientId = _cryptographer.Encrypt(clientId);
        await Write(path, configs);
    }

    /// <summary>
    /// Tells the trimmer to keep Configs' members so the serializer can still find its properties.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(Configs))]
    private async Task<Configs> Read(string path)
    {
        try
        {
            var jsonRaw = await _fileWrapper.ReadAll(path);
            return _jsonifier.Deserialize<Configs>(jsonRaw);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogWarning(ex, "Failed reading configs, file isn't exist: {Path}", path);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed reading configs.");
            return null;
        }
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(Configs))]
    private async ValueTask Write(string path, Configs config)
    {
        try
        {
            await _fileWrapper.WriteAll(path, _jsonifier.Serialize(config));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed writing configs");
        }
    }

    public bool CertificateExists(string path) => _fileWrapper.Exists(path);

    /// <summary>
    /// Unlike Write, certificate saves aren't wrapped, so file errors reach the caller.
    /// </summary>
    public ValueTask SaveCertificate(string path, byte[] certificate) => _fileWrapper.WriteAll(path, certificate);

    public void DeleteCertificate(string path) => _fileWrapper.Delete(path);

    /// <summary>
    /// The resource is looked up relative to IotRepository's type, with path as its name.
    /// </summary>
    public async ValueTask<byte[]> GetBootstrapCertificate(string path) => await _manifestResourceProvider.GetManifestResourceStream(
        typeof(IotRepository),
        path);

    
    /// <summary>
    /// The persisted JSON shape; CertificateProvisionedForClientId holds the encrypted text.
    /// </summary>
    internal class Configs
    {
        public DateTime? PauseExpiration { get; set; }
        public string CertificateProvisionedForClientId { get; set; }
    }
}
