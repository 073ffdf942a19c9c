/*
 * Verifies command signatures against an RSA key that is built lazily from the settings and
 * rebuilt on each settings update. One lock guards the key across Handle, Verify and Dispose, so a
 * verification never runs while the key is being replaced. A missing key, an empty signature or
 * signature text that is not base64 makes Verify return false.
 */
using System.Security.Cryptography;
using System.Text;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Execution.Handling;

/// <summary>
/// Checks an RSA SHA-256 (PKCS#1 v1.5) signature, in base64, of the UTF-8 text against the public
/// key of the settings, a base64 SubjectPublicKeyInfo. The key is loaded again when settings change.
/// </summary>
internal sealed class CommandSignatureVerifier : ICommandSignatureVerifier
{
    private readonly IAgentSettings _agentSettings;
    private readonly ILogger<CommandSignatureVerifier> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Null when no usable key is configured. Verify then tries loading it again on each call.
    /// </summary>
    private RSA _publicKey;

    public CommandSignatureVerifier(IAgentSettings agentSettings, ILogger<CommandSignatureVerifier> logger)
    {
        _agentSettings = agentSettings;
        _logger = logger;
    }

    public ValueTask Handle(AgentSettingsUpdated notification)
    {
        lock (_lock)
        {
            LoadPublicKey();
        }

        return ValueTask.CompletedTask;
    }

    public bool Verify(string preHashed, string signature)
    {
        lock (_lock)
        {
            // This covers the first call before any settings update, and any earlier load that
            // found no usable key.
            if (_publicKey is null)
            {
                LoadPublicKey();
            }

            if (_publicKey is null || string.IsNullOrEmpty(signature))
            {
                return false;
            }

            try
            {
                // A null text is verified as empty bytes rather than throwing.
                return _publicKey.VerifyData(Encoding.UTF8.GetBytes(preHashed ?? string.Empty), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    private void LoadPublicKey()
    {
        // The old key is dropped first, so an invalid new key leaves no key at all rather than the
        // previous one.
        _publicKey?.Dispose();
        _publicKey = null;

        var publicKey = _agentSettings.PublicKey;
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            _logger.LogWarning("No commands signature public key in the settings");
            return;
        }

        try
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            _publicKey = rsa;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // The key stays null after this, so every Verify returns false until valid settings
            // arrive.
            _logger.LogError(e, "The commands signature public key of the settings is invalid");
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _publicKey?.Dispose();
            _publicKey = null;
        }
    }
}
