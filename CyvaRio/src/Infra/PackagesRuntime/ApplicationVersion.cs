/*
 * A runtime name paired with its parsed version.
 */
namespace CyvaRio.Infra.PackagesRuntime;

public record ApplicationVersion(string Name, Version Version);
