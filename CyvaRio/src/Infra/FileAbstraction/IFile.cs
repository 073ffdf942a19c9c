/*
 * Abstracts file access: existence check, deletion, and asynchronous reads and writes of whole
 * files as text or as bytes.
 */
namespace CyvaRio.Infra.FileAbstraction;

public interface IFile
{
    bool Exists(string path);

    ValueTask<string> ReadAll(string path);

    ValueTask<byte[]> ReadAllBytes(string path);

    ValueTask WriteAll(string path, string content);

    void Delete(string path);

    ValueTask WriteAll(string path, byte[] content);
}
