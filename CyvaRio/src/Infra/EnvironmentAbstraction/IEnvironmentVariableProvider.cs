/*
 * Reads the value of an environment variable by name through a replaceable abstraction.
 */
namespace CyvaRio.Infra.EnvironmentAbstraction;

public interface IEnvironmentVariableProvider
{
    string GetEnvironmentVariable(string variable);
}
