/*
 * Wraps directory operations behind an interface: existence check, creation, recursive or
 * non-recursive deletion, listing subdirectories, and moving.
 */
namespace CyvaRio.Infra.DirectoryAbstraction;

public interface IDirectory
{
    bool Exists(string path);

    void CreateDirectory(string path);

    void Delete(string path, bool recursive);

    string[] GetDirectories(string path);

    void Move(string sourceDirName, string destDirName);
}
