/*
 * Computes SHA-256 hashes of a byte array or a string, each returned as a string.
 */
namespace CyvaRio.Infra.Encryption;

public interface ISha256Hash
{
    string Hash(byte[] data);

    string Hash(string data);
}
