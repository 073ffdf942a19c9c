/*
 * Saves and loads an object of a reference type at a file path, asynchronously.
 */
namespace CyvaRio.Infra.FileAbstraction;

public interface IFileRepositoryAccessor
{
    ValueTask Save<T>(string path, T repository) where T : class;

    ValueTask<T> Load<T>(string path) where T : class;
}
