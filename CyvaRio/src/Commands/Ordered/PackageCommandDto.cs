/*
 * Data class with a package command's id, run arguments, name, version, download URL, checksum and
 * an IsFromGui flag.
 */
namespace CyvaRio.Commands.Ordered;


public class PackageCommandDto
{
	public Guid Id { get; set; }

	public string RunArguments { get; set; }
	
	public string Name { get; set; }
	
	public Version Version { get; set; }
	public string DownloadUrl { get; set; }
	public string Checksum { get; set; }
	public bool IsFromGui { get; set; }
}
