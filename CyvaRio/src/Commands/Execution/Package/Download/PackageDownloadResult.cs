/*
 * Carries a download outcome: assigning false gives a failure with no bytes, and assigning a byte
 * array gives a success holding them.
 */
namespace CyvaRio.Commands.Execution.Package.Download;

public class PackageDownloadResult
{
    public bool IsSuccess { get; private init; }
    public byte[] Package { get; private init; }

    public static implicit operator PackageDownloadResult(bool isSuccess) => new() { IsSuccess = isSuccess };

    public static implicit operator PackageDownloadResult(byte[] data) => new() { IsSuccess = true, Package = data };
}
