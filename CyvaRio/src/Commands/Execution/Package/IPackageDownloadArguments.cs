using System;

namespace CyvaRio.Commands.Execution.Package;

/// <summary>
/// A contract for getting packages data.
/// </summary>
public interface IPackageDownloadArguments
{
    /// <summary>
    /// A package name as it appear on Galromex web app.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// A package version.
    /// </summary>
    Version Version { get; }

    /// <summary>
    /// A url for download the package.
    /// </summary>
    string DownloadUrl { get; }

    /// <summary>
    /// The package Checksum value.
    /// </summary>
    string Checksum { get; }

    /// <summary>
    /// Determine should the package downloaded from GUi as part of the install package process.
    /// </summary>
    bool IsFromGui { get; }

    /// <summary>
    /// Determine should the package treated as Cross Platform package.
    /// </summary>
    bool IsCrossPlatformPackage { get; }
}
