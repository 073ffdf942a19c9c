/*
 * Returns the process environment variable, or null when it is not set.
 */
namespace CyvaRio.Infra.EnvironmentAbstraction;

public class EnvironmentVariableProvider : IEnvironmentVariableProvider
{
    public string? GetEnvironmentVariable(string variable) => Environment.GetEnvironmentVariable(variable);
}
