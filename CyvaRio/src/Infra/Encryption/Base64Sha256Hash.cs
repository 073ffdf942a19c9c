/*
 * Hashes with SHA-256 and returns the 32-byte digest as 44 Base64 characters. The string overload
 * encodes the text as UTF-8 first.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyvaRio.Infra.Encryption;

public class Base64Sha256Hash : ISha256Hash
{
    public string Hash(byte[] data)
    {
        return Convert.ToBase64String(SHA256.HashData(data));
    }

    public string Hash(string data)
    {
        return Hash(Encoding.UTF8.GetBytes(data));
    }
}
