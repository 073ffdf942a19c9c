/*
 * Hands each directory operation straight to System.IO.Directory behind the IDirectory interface.
 */
namespace CyvaRio.Infra.DirectoryAbstraction;

public class DirectoryWrap : IDirectory
{
    public void CreateDirectory(string path)
    {
        // Creates any missing parent directories and does nothing if the directory already exists.
        Directory.CreateDirectory(path);
    }

    public void Delete(string path, bool recursive)
    {
        Directory.Delete(path, recursive);
    }

    public bool Exists(string path)
    {
        return Directory.Exists(path);
    }

    public string[] GetDirectories(string path)
    {
        // Returns full paths of the immediate subdirectories only.
        return Directory.GetDirectories(path);
    }

    public void Move(string sourceDirName, string destDirName)
    {
        Directory.Move(sourceDirName, destDirName);
    }
}
