/*
 * Hashes bytes with SHA-1 and returns the digest as 40 lowercase hexadecimal characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyvaRio.Infra.Encryption;

public class HexadecimalSha1Hash : ISha1Hash
{
    public string Hash(byte[] data)
    {
        var hash = SHA1.HashData(data);
        // The builder gets two characters per byte. "x2" pads each byte, so a byte of 10 becomes
        // "0a".
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));

        return sb.ToString();
    }
}
