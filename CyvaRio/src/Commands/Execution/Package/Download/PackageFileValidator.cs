/*
 * Decides whether downloaded bytes match the checksum a package declares, by hashing them with
 * SHA-1 and comparing the strings. Cross-platform packages are compared in Base64 form and all
 * others in hexadecimal. The hasher is picked from the injected ISha1Hash implementations by its
 * runtime class name.
 */
using CyvaRio.Infra.Encryption;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Execution.Package.Download;

public class PackageFileValidator : IPackageFileValidator
{
    private readonly IEnumerable<ISha1Hash> _sha1HashList;
    private readonly ILogger<PackageFileValidator> _logger;

    public PackageFileValidator(IEnumerable<ISha1Hash> sha1HashList, ILogger<PackageFileValidator> logger)
    {
        _sha1HashList = sha1HashList;
        _logger = logger;
    }

    public bool IsValidPackageFile(byte[] fileContent, IPackageDownloadArguments package, bool logFailure = true)
    {
        var packageChecksumType = package.IsCrossPlatformPackage ? PackageChecksumType.Base64Encoded : PackageChecksumType.HexEncoded;
        var checksum = CalculateChecksum(fileContent, packageChecksumType);

        // The comparison is ordinal and case-sensitive, so a hex digest "ab12" does not match a
        // declared "AB12". A null checksum from a missing hasher never matches a non-null declared
        // value, so the file is rejected.
        if (checksum != package.Checksum)
        {
            if (logFailure)
            {
                _logger.LogCritical("Download package wrong checksum, url: {Url} calculated: {Hash} command: {Checksum}",
                    package.DownloadUrl, checksum, package.Checksum);
            }
            return false;
        }
        return true;
    }

    private string CalculateChecksum(byte[] data, PackageChecksumType packageChecksumType)
    {
        var sha1HashServiceName = packageChecksumType switch
        {
            PackageChecksumType.Base64Encoded => nameof(Base64Sha1Hash),
            PackageChecksumType.HexEncoded => nameof(HexadecimalSha1Hash),
            _ => throw new ArgumentOutOfRangeException(nameof(packageChecksumType), packageChecksumType, null)
        };
        // Matched by exact class name, so an implementation registered under another class name is
        // not found and the file is rejected.
        var sha1Hash = _sha1HashList?.FirstOrDefault(x => x.GetType().Name == sha1HashServiceName);
        if (sha1Hash == null)
        {
            _logger.LogCritical("Package checksum type not supported: {ChecksumType}", packageChecksumType);
            return null;
        }

        return sha1Hash.Hash(data);
    }
}
