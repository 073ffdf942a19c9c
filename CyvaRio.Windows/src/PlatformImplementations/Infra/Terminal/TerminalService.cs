/*
 * Runs terminal commands through cmd.exe, passing each command after /c so cmd runs it once and
 * exits.
 */
using CyvaRio.Infra.Terminal;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Terminal;

public class TerminalService : TerminalServiceBase
{
    public override string FileName => "cmd.exe";
    public override string ArgumentsFormat => "/c {0}";
}
