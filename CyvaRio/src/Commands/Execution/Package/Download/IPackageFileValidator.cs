namespace CyvaRio.Commands.Execution.Package.Download;

public interface IPackageFileValidator
{
    /// <summary>
    /// Don't trust the server headers.
    /// Check that the downloaded package is a zip by looking for a specific header in the file content.
    /// </summary>
    bool IsValidPackageFile(byte[] fileContent, IPackageDownloadArguments package, bool logFailure = true);
}
