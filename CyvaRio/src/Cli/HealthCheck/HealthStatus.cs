namespace CyvaRio.Cli.HealthCheck;

/// <summary>
/// One result line of a health check.
/// </summary>
public record HealthStatus(bool IsHealthy, string Message);
