/*
 * Returns a zip password chosen by the cross-platform flag.
 */
namespace CyvaRio.Commands.Execution.Package.Download;

public interface IZipPasswordProvider
{
    string GetPassword(bool isCrossPlatform);
}
