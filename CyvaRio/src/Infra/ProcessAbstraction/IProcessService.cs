/*
 * Starts a process from an executable path and arguments, stops processes by handle, by name or
 * under a directory, and enumerates processes.
 */
namespace CyvaRio.Infra.ProcessAbstraction;

public interface IProcessService
{
    ValueTask<IProcess> Run(string executablePath, string arguments);

    bool Stop(IProcess process);

    void Stop(string processName);

    void StopProcessesUnderPath(string directoryPath);

    IEnumerable<IProcess> GetProcesses();
}
