/*
 * Hashes bytes with SHA-1 and returns the 20-byte digest as 28 Base64 characters.
 */
using System.Security.Cryptography;

namespace CyvaRio.Infra.Encryption;

public class Base64Sha1Hash : ISha1Hash
{
    public string Hash(byte[] data)
    {
        return Convert.ToBase64String(SHA1.HashData(data));
    }
}
