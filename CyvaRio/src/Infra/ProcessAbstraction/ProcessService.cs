using System.Diagnostics;

namespace CyvaRio.Infra.ProcessAbstraction;

public class ProcessService(ILogger<ProcessService> logger) : IProcessService
{
    public async ValueTask<IProcess> Run(string executablePath, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            CreateNoWindow = true,
            ErrorDialog = false
        };

        Exception lastError = null!;
        // Four attempts. The delay before each is 0, 1, 2 and 3 seconds, so 6 seconds of waiting
        // in total.
        for (var tryNum = 0; tryNum < 4; tryNum++)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(tryNum));
                logger.LogDebug("Run Process, FileName: {FileName} Arguments: {Arguments}",
                    executablePath, arguments);

                var process = Process.Start(psi);

                if (process is null)
                {
                    logger.LogWarning("Couldn't start process: {Process}, attempt: {Attempt}",
                        executablePath, tryNum);
                    continue;
                }

                // Without this, the Exited event that ProcessWrap exposes would never fire.
                process.EnableRaisingEvents = true;

                return new ProcessWrap(process);
            }
            catch (Exception ex)
            {
                lastError = ex;
                logger.LogWarning("Error running process: {Process}, attempt: {Attempt}, error: {Error}",
                    executablePath, tryNum, Describe(ex));
            }
        }

        logger.LogError(lastError, "Exhausted all {Attempts} attempts running process: {Process}",
            4, executablePath);
        // Callers get null rather than an exception. lastError stays null when every attempt got a
        // null process instead of throwing.
        return null!;
    }

    /// <summary>
    /// Adds the native error code when the exception is a Win32Exception, which Process.Start
    /// throws when it cannot launch the file.
    /// </summary>
    private static string Describe(Exception e) =>
        e is System.ComponentModel.Win32Exception win32
            ? $"{e.Message} (errno {win32.NativeErrorCode})"
            : e.Message;

    public bool Stop(IProcess process)
    {
        // Precondition: process must be a ProcessWrap created by this service.
        var underlyingProcess = (process as ProcessWrap)!.Process;

        var tryNum = 0;
        while (tryNum < 3)
        {
            try
            {
                logger.LogDebug("Stopping process: {Process}, attempt: {Attempt}",
                    underlyingProcess.ToString(), tryNum);

                // Kill(true) terminates the whole process tree, not only the root process.
                underlyingProcess.Kill(true);

                // Up to three attempts, each waiting 10 seconds for exit, so up to 30 seconds in
                // total.
                if (!underlyingProcess.WaitForExit(10000))
                {
                    logger.LogError("Failed stopping process: {Process}, attempt: {Attempt} ",
                        underlyingProcess.ToString(), tryNum);
                    tryNum++;
                    continue;
                }

                logger.LogInformation("Successfully stopped process: {Process}",
                    underlyingProcess.ToString());
                // The process is disposed only on success; after a failure the caller still owns
                // the handle.
                underlyingProcess.Dispose();
                return true;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed stopping process: {Process}, attempt: {Attempt} ",
                    underlyingProcess.ToString(), tryNum);
                tryNum++;
            }
        }

        logger.LogError("Exhausted all attempts stopping process: {Process}",
            underlyingProcess.ToString());

        return false;
    }

    public void Stop(string processName)
    {
        // Case-sensitive substring match on the name, so "app" also matches "myapp".
        var processWraps = GetProcesses()
            .Where(process => process.Name.Contains(processName))
            .ToList();

        if (processWraps.Count == 0)
            return;

        logger.LogDebug("Stopping {Count} processes matching name: {ProcessName}",
            processWraps.Count, processName);

        // Stop() disposes only a process it stopped, so one it could not stop is released here.
        Parallel.ForEach(processWraps, process => { if (!Stop(process)) process.Dispose(); });
    }

    public void StopProcessesUnderPath(string directoryPath)
    {
        // Ends the path with exactly one separator, so "/opt/app" becomes "/opt/app/" and
        // "/opt/app2/x" does not match.
        var normalizedDirectory = Path.GetFullPath(directoryPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        // Resolve each process's executable path once, then split on whether it lives under the
        // directory. Resolving inside the filter would run the costly MainModule query twice per process.
        var allProcesses = GetProcesses()
            .Select(process => (Process: process, ExecutablePath: process.ExecutablePath))
            .ToList();

        var processWraps = allProcesses
            .Where(p => IsUnderDirectory(p.ExecutablePath, normalizedDirectory))
            .ToList();

        // These never reach Stop(), which is what otherwise disposes a process, so release their
        // native handle here too rather than relying on the finalizer.
        foreach (var skipped in allProcesses.Except(processWraps))
            skipped.Process.Dispose();

        if (processWraps.Count == 0)
        {
            logger.LogInformation("No processes found under path: {DirectoryPath}", directoryPath);
            return;
        }

        logger.LogWarning("Force-stopping {Count} processes under path: {DirectoryPath}: {ProcessPaths}",
            processWraps.Count, directoryPath, string.Join(", ", processWraps.Select(p => p.ExecutablePath)));

        Parallel.ForEach(processWraps, p =>
        {
            // Stop() disposes a successfully stopped process but leaves one that could not be
            // stopped, so release that handle here too rather than relying on the finalizer.
            if (!Stop(p.Process))
                p.Process.Dispose();
        });
    }


    /// <summary>
    /// Each call creates new wrappers that own native handles, which the caller must dispose.
    /// ToList creates them once, so enumerating the result twice does not create them again.
    /// </summary>
    public IEnumerable<IProcess> GetProcesses()
        => Process.GetProcesses()
            .Select(process => new ProcessWrap(process))
            .ToList();

    /// <summary>
    /// A null path (module unreadable) or a path GetFullPath rejects counts as outside. Case is
    /// ignored on every platform.
    /// </summary>
    private static bool IsUnderDirectory(string? executablePath, string normalizedDirectory)
    {
        if (executablePath is null)
            return false;

        try
        {
            var normalizedExecutablePath = Path.GetFullPath(executablePath);
            return normalizedExecutablePath.StartsWith(normalizedDirectory,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private sealed class ProcessWrap(Process process) : IProcess
    {
        public readonly Process Process = process;
        public string Name => Process.ProcessName;

        /// <summary>
        ///     Resolved lazily: reading <see cref="System.Diagnostics.Process.MainModule" /> the
        ///     eager way fails with Access Denied for processes owned by another user or session
        ///     and would kill enumeration. Callers must tolerate a null result.
        /// </summary>
        public string? ExecutablePath
        {
            get
            {
                try
                {
                    return Process.MainModule?.FileName;
                }
                catch (Exception)
                {
                    // Access Denied, already exited, or process name filtered out
                    return null;
                }
            }
        }

        public bool WaitForExit(TimeSpan timeOut)
            => Process.WaitForExit((int)timeOut.TotalMilliseconds);

        public event EventHandler Exited
        {
            add => Process.Exited += value;
            remove => Process.Exited -= value;
        }

        public void Dispose() => Process.Dispose();
    }
}
