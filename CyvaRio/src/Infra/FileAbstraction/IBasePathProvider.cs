/*
 * Exposes one base path as a string.
 */
namespace CyvaRio.Infra.FileAbstraction;

public interface IBasePathProvider
{
    string BasePath { get; }
}
