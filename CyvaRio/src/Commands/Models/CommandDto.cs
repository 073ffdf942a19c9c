/*
 * Data shape with one flat set of settable properties per command, with no logic of its own. It
 * covers arguments, a command name, per-platform package versions, download URLs and checksums, a
 * signature, queueing options and package parameters.
 */
namespace CyvaRio.Commands.Models;

public class CommandDto
{
	public Guid CommandId { get; set; }
	public string Args { get; set; }
	public string Command { get; set; }
	public string WindowsPackageVersion { get; set; }
	public string WindowsDownloadUrl { get; set; }
	public string WindowsChecksum { get; set; }
	public string DotNet45PackageVersion { get; set; }
	public string DotNet45DownloadUrl { get; set; }
	public string ChecksumWin { get; set; }
	public string CrossPlatformDownloadUrl { get; set; }
	public string CrossPlatformVersion { get; set; }
	public string CrossPlatformChecksum { get; set; }
	public string MacPackageVersion { get; set; }
	public string MacDownloadUrl { get; set; }
	public string MacChecksum { get; set; }
	public string ChecksumMac { get; set; }
	public string Signature { get; set; }
	public bool ShouldEnqueue { get; set; }
	/// <summary>
	/// OrderedCommand has properties with these three names, and there null selects a default:
	/// 21600 s TTL, 100 s sleep and 3600 s exit wait.
	/// </summary>
	public int? WaitForProcessExitTimeoutSeconds { get; set; }
	public int? SleepBeforeNextCommandSeconds { get; set; }
	public int? QueueTtlSeconds { get; set; }
	
	//Packages related
	public string PackageName { get; set; }
	public string PackageExecutableParameters { get; set; }
	
	public string CrossPlatformParameters { get; set; }
	
	public bool IsWindowsCrossPlatform { get; set; }
	public bool IsMacCrossPlatform { get; set; }
	
	public string WinDotNet472DownloadUrl { get; set; }
	public string WinDotNet472Version { get; set; }
	public string WinDotNet472Checksum { get; set; }
}
