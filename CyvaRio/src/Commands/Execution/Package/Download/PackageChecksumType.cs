namespace CyvaRio.Commands.Execution.Package.Download;

/// <summary>
/// Represents the different types of checksum encoding formats.
/// </summary>
public enum PackageChecksumType
{
    /// <summary>
    /// Checksum encoded as a Base64 string.
    /// </summary>
    Base64Encoded,

    /// <summary>
    /// Checksum encoded as a Hexadecimal string.
    /// </summary>
    HexEncoded
}
