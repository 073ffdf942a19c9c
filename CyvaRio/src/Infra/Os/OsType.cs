/*
 * The three operating system families the code tells apart: Windows, Mac and Linux.
 */
namespace CyvaRio.Infra.Os;

public enum OsType
{
    Windows,
    Mac,
    Linux
}
