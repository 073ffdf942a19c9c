/*
 * Fills a PackageCommand from either a one-off CommandDto or a RecurringCommandDto. Both overloads
 * copy the id and cross-platform flag. For a cross-platform package they copy its version, URL,
 * checksum and arguments and return early. Otherwise they choose between two sets of Windows
 * package fields using DotNetVersionProvider.DotNet472Supported, which reads the registry on first
 * use and then returns its cached result.
 */
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Recurring;
using CyvaRio.Infra.Serializers;
using CyvaRio.Windows.PlatformImplementations.Infra.DotNet;

namespace CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;

internal class PackageCommandMapper : IPackageCommandMapper
{
    private readonly IJsonifier _jsonifier;

    public PackageCommandMapper(IJsonifier jsonifier)
    {
        _jsonifier = jsonifier;
    }

    /// <summary>
    /// Args must deserialize to a string array with Name at index 0 and, for non-cross-platform
    /// packages, the run arguments at index 3; a shorter array makes the indexing throw.
    /// </summary>
    public void Map(PackageCommand command, CommandDto dto)
    {
        //WindowsPackageRunArgsJson  {["CommandID", "Filename.exe", "RemoveAfterExecution", "packageParameters"]}
        var windowsPackageRunArgs = _jsonifier.Deserialize<string[]>(dto.Args);

        command.Id = dto.CommandId;
        command.Name = windowsPackageRunArgs[0];
        command.IsCrossPlatformPackage = dto.IsWindowsCrossPlatform;

        if (dto.IsWindowsCrossPlatform)
        {
            // Version.Parse throws on a null or malformed string, so a cross-platform dto without
            // CrossPlatformVersion fails here.
            command.Version = Version.Parse(dto.CrossPlatformVersion!);
            command.DownloadUrl = dto.CrossPlatformDownloadUrl!;
            command.Checksum = dto.CrossPlatformChecksum;
            command.RunArguments = dto.CrossPlatformParameters;
            return;
        }

        command.RunArguments = windowsPackageRunArgs[3];

        // Each framework-specific field falls back to its generic Windows counterpart when null,
        // so a dto that only carries WindowsPackageVersion, WindowsDownloadUrl and WindowsChecksum
        // still maps on either branch.
        if (DotNetVersionProvider.DotNet472Supported)
        {
            // .NET Framework is 4.7.2 or higher
            command.Version = Version.Parse(dto.WinDotNet472Version ?? dto.WindowsPackageVersion!);
            command.DownloadUrl = dto.WinDotNet472DownloadUrl ?? dto.WindowsDownloadUrl!;
            command.Checksum = dto.WinDotNet472Checksum ?? dto.WindowsChecksum;
        }
        else
        {
            command.Version = Version.Parse(dto.DotNet45PackageVersion ?? dto.WindowsPackageVersion!);
            command.DownloadUrl = dto.DotNet45DownloadUrl ?? dto.WindowsDownloadUrl!;
            command.Checksum = dto.ChecksumWin ?? dto.WindowsChecksum;
        }
    }

    /// <summary>
    /// Unlike the CommandDto overload, the recurring dto has typed name and run-argument fields and
    /// no fallback: each branch reads only its own set of fields, and a null version makes
    /// Version.Parse throw.
    /// </summary>
    public void Map(PackageCommand command, RecurringCommandDto dto)
    {
        command.Id = dto.CommandId;
        command.Name = dto.Name;
        command.IsCrossPlatformPackage = dto.IsWindowsCrossPlatform;

        if (dto.IsWindowsCrossPlatform)
        {
            command.Version = Version.Parse(dto.CrossPlatformPackageVersion);
            command.DownloadUrl = dto.CrossPlatformDownloadUrl;
            command.Checksum = dto.CrossPlatformChecksum;
            command.RunArguments = dto.CrossPlatformArguments;
            return;
        }

        command.RunArguments = dto.RunArguments;

        if (DotNetVersionProvider.DotNet472Supported)
        {
            // .NET Framework is 4.7.2 or higher
            command.Version = Version.Parse(dto.WinDotNet472Version!);
            command.DownloadUrl = dto.WinDotNet472DownloadUrl;
            command.Checksum = dto.WinDotNet472Checksum;
        }
        else
        {
            command.Version = Version.Parse(dto.WindowsPackageVersion!);
            command.DownloadUrl = dto.WindowsDownloadUrl;
            command.Checksum = dto.WindowsChecksum;
        }
    }
}
