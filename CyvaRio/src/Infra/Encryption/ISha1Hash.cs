/*
 * Computes a SHA-1 hash of a byte array and returns it as a string.
 */
namespace CyvaRio.Infra.Encryption;

public interface ISha1Hash
{
    string Hash(byte[] data);
}
