/*
 * Plain data class holding a command's id, name, arguments, package version, download URL,
 * checksum and signature.
 */
namespace CyvaRio.Commands.Models;

public class Command
{
	public Guid CommandId { get; set; }
	public string Args { get; set; }
	public string Name { get; set; }
	public string PackageVersion { get; set; }
	public string DownloadUrl { get; set; }
	public string Checksum { get; set; }
	public string Signature { get; set; }
}
