/*
 * Changes file permissions: makes a file writable, restricts writing to the system user with
 * optional read-only, or ensures the file is executable and reports the result as a bool.
 */
namespace CyvaRio.Infra.FileAbstraction;

public interface IFilePermissionsService
{
    Task MakeFileWritable(string filePath);

    Task RestrictWriteToSystemUser(string filePath, bool setReadOnly = false);

    Task<bool> EnsureExecutable(string filePath);
}
