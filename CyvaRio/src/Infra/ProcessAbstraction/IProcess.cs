/*
 * Handle to a process: its name and executable path, a wait for exit bounded by a timeout, and an
 * Exited event.
 */
namespace CyvaRio.Infra.ProcessAbstraction;

public interface IProcess : IDisposable
{
    string Name { get; }

    string ExecutablePath { get; }

    bool WaitForExit(TimeSpan timeOut);

    event EventHandler Exited;
}
