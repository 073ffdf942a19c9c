namespace CyvaRio.Commands.Execution.Package.Download;

/// <summary>
/// When a package version last failed to download; DateTime.MinValue when it never failed.
/// </summary>
public record PackageDownloadStatus(DateTime Time);
