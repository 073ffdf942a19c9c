/*
 * Encrypts strings with AES to Base64 text and decrypts them back. The static key and IV are
 * shared by every instance. TryDecrypt turns any failure into false.
 */
using System.Security.Cryptography;

namespace CyvaRio.Infra.Encryption;

public class SymmetricCryptographer : ICryptographer
{
    /// <summary>
    /// 32 bytes selects AES-256.
    /// </summary>
    private static readonly byte[] Key = new byte[32];

    /// <summary>
    /// 16 bytes, the AES block size.
    /// </summary>
    private static readonly byte[] Iv = new byte[16];

    public string Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = Iv;

        // Aes.Create defaults to CBC mode with PKCS7 padding, and Decrypt relies on the same
        // defaults.
        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using var encryptedText = new MemoryStream();
        using var cryptoStream = new CryptoStream(encryptedText, encryptor, CryptoStreamMode.Write);
        // Disposing the writer flushes it and closes cryptoStream, which writes the final padded
        // block. ToArray must come after this block or the last block is lost.
        using (var sw = new StreamWriter(cryptoStream))
        {
            sw.Write(text);
        }

        return Convert.ToBase64String(encryptedText.ToArray());
    }

    public string Decrypt(string cipherText)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = Iv;

        var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        // Invalid Base64 throws FormatException here, and a bad cipher or bad padding throws while
        // reading. TryDecrypt catches both.
        using var ms = new MemoryStream(Convert.FromBase64String(cipherText));
        using var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
        using var sr = new StreamReader(cryptoStream);
        return sr.ReadToEnd();
    }

    public bool TryDecrypt(string cipherText, out string text)
    {
        try
        {
            text = Decrypt(cipherText);
            return true;
        }
        catch
        {
            // The out value must be assigned, so callers should read text only when the result is
            // true.
            text = null!;
            return false;
        }
    }
}
