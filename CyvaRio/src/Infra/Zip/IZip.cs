/*
 * Extracts password-protected compressed data held in memory into a target path.
 */
namespace CyvaRio.Infra.Zip;

public interface IZip
{
    void Unzip(byte[] compressedData, string path, string password);
}
