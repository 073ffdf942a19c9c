/*
 * Reports the operating system as Windows, a fixed value.
 */
using CyvaRio.Infra.Os;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Os;

public class OsTypeProvider : IOsTypeProvider
{
    public OsType OsType => OsType.Windows;
}
