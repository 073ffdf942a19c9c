/*
 * Carries a command name and its argument string as settable text.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class IotPackageCommand
    {
        public string Command { get; set; }
        public string Args { get; set; }
    }
}
