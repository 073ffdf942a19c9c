/*
 * Reports the current operating system as an OsType value.
 */
namespace CyvaRio.Infra.Os;

public interface IOsTypeProvider
{
    OsType OsType { get; }
}
