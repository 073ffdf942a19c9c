/*
 * Stops, starts and restarts the agent's Windows service through the ServiceController API,
 * retrying each status change with exponential back-off. RestartAsync chains a stop, a 500 ms
 * pause and a start. Its finally block then deletes the same-named scheduled task that
 * WindowsCertificateRejectionRestartHandler creates. StopAsync and StartAsync go straight to the
 * same retrying helper.
 */
using System.ServiceProcess;
using CyvaRio.Infra.Service;
using CyvaRio.Infra.Terminal;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Service;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsAgentServiceController : IAgentServiceController
{
    /// <summary>
    /// Serves both as the WaitForStatus limit for each attempt and as the timeout of the schtasks
    /// delete command.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RestartGraceDelay = TimeSpan.FromMilliseconds(500);

    private readonly ITerminalService _terminalService;
    private readonly ILogger<WindowsAgentServiceController> _logger;

    public WindowsAgentServiceController(ITerminalService terminalService,
        ILogger<WindowsAgentServiceController> logger)
    {
        _terminalService = terminalService;
        _logger = logger;
    }

    /// <summary>
    /// Stops, waits briefly, then starts the service; the restart scheduled task is removed only
    /// after the restart has finished, whether or not it succeeded.
    /// </summary>
    public async Task RestartAsync()
    {
        try
        {
            await ChangeAgentServiceStatus(ServiceControllerStatus.Stopped);

            await Task.Delay(RestartGraceDelay);

            await ChangeAgentServiceStatus(ServiceControllerStatus.Running);
        }
        finally
        {
            await DeleteRestartScheduledTask();
        }
    }

    public Task StopAsync() => ChangeAgentServiceStatus(ServiceControllerStatus.Stopped);

    public Task StartAsync() => ChangeAgentServiceStatus(ServiceControllerStatus.Running);

    /// <summary>
    /// Tries up to four times in total (first attempt plus 3 retries), waiting 1000, 2000 and 4000
    /// ms between attempts. After the last failure the error is logged and rethrown, so callers
    /// can tell success from failure.
    /// </summary>
    private async Task ChangeAgentServiceStatus(ServiceControllerStatus targetStatus)
    {
        var maxRetries = 3;

        for (int retryAttempt = 0; retryAttempt <= maxRetries; retryAttempt++)
        {
            try
            {
                // Created anew on every attempt, so its Status reflects the current state rather
                // than one cached by an earlier instance, and it is disposed at the end of each
                // iteration.
                using var serviceController = new ServiceController("CyvaRio");
                // Already in the target state counts as success with nothing sent; for example,
                // StopAsync on a stopped service returns at once.
                if (serviceController.Status != targetStatus)
                {
                    // Only Stopped and Running issue a command; any other target skips both calls
                    // and goes straight to WaitForStatus.
                    switch (targetStatus)
                    {
                        case ServiceControllerStatus.Stopped:
                            serviceController.Stop();
                            break;

                        case ServiceControllerStatus.Running:
                            serviceController.Start();
                            break;
                    }

                    // Blocks the thread for up to 30 seconds; if the state isn't reached,
                    // WaitForStatus throws and the attempt is retried like any other failure.
                    serviceController.WaitForStatus(targetStatus, StatusTimeout);
                }

                _logger.LogDebug(
                    "Successfully changed CyvaRio service status to {TargetStatus} after {RetryCount} retries",
                    targetStatus, retryAttempt);
                return;
            }
            catch (Exception ex)
            {
                if (retryAttempt == maxRetries)
                {
                    _logger.LogError(ex,
                        "Failed to change CyvaRio service status to {TargetStatus} after maximum retries",
                        targetStatus);
                    throw;
                }
                else
                {
                    // Two raised to the zero-based attempt, times 1000 ms. The logged retry number
                    // is the attempt plus one, so the first warning reads 1/3.
                    var exponentialDelay = (int)(Math.Pow(2, retryAttempt) * 1000);
                    _logger.LogWarning(ex,
                        "Failed to change CyvaRio service status to {TargetStatus}, retry {RetryCount}/{MaxRetries} after {DelayMs}ms",
                        targetStatus, retryAttempt + 1, maxRetries, exponentialDelay);

                    await Task.Delay(exponentialDelay);
                }
            }
        }
    }

    private async Task DeleteRestartScheduledTask()
    {
        try
        {
            // Any exception here is caught and logged as a warning, so when this runs from
            // RestartAsync's finally block, a failed delete never replaces an exception coming out
            // of the restart.
            await _terminalService.ExecuteCommandAsync("schtasks /Delete /TN \"CyvaRioRestart\" /F",
                CancellationToken.None, throwOnError: false, timeout: StatusTimeout);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed deleting restart scheduled task");
        }
    }
}
