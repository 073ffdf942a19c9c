/*
 * Handles a rejected server certificate on the IoT connection by having the Windows Task Scheduler
 * relaunch the agent executable as SYSTEM with the restart-service argument. A restart policy is
 * asked first and can veto the attempt. A one-time task is then created with schtasks and run at
 * once, both through the terminal service with a 10-second timeout. Failures of the two schtasks
 * commands are logged rather than thrown; the policy call sits outside the try block, so its
 * exceptions still reach the caller.
 */
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Infra.Terminal;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Scheduling;

internal sealed class WindowsCertificateRejectionRestartHandler : ICertificateRejectionRestartHandler
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

    private readonly IServiceRestartPolicy _restartPolicy;
    private readonly ITerminalService _terminalService;
    private readonly ILogger<WindowsCertificateRejectionRestartHandler> _logger;

    public WindowsCertificateRejectionRestartHandler(
        IServiceRestartPolicy restartPolicy,
        ITerminalService terminalService,
        ILogger<WindowsCertificateRejectionRestartHandler> logger)
    {
        _restartPolicy = restartPolicy;
        _terminalService = terminalService;
        _logger = logger;
    }

    public async ValueTask HandleCertificateRejectionAsync()
    {
        // Checked before anything else, so a denied attempt does no work and logs nothing here.
        var allowed = await _restartPolicy.TryConsumeRestartAllowanceAsync();
        if (!allowed)
        {
            return;
        }

        // Environment.ProcessPath is the full path of the running executable and can be null, in
        // which case no task can point back at the agent.
        var agentExecutablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(agentExecutablePath))
        {
            _logger.LogError("Cannot schedule agent restart: process path is unavailable");
            return;
        }

        _logger.LogWarning(
            "Detected IoT server-certificate rejection. Scheduling CyvaRio service restart");

        // Local time plus five minutes, in 24-hour form, for example 23:58 becomes "00:03"; the
        // invariant culture keeps the format independent of regional settings.
        var startTime = DateTime.Now.AddMinutes(5).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // The executable path sits inside escaped quotes within /TR so paths containing spaces
        // survive, and /F overwrites an existing task of the same name, so repeated calls don't
        // fail on an existing task.
        var createCommand = $"schtasks /Create /TN \"CyvaRioRestart\" /TR \"\\\"{agentExecutablePath}\\\" restart-service\" " +
                           $"/SC ONCE /ST {startTime} /RU SYSTEM /RL HIGHEST /F";
        // Trigger the task immediately (schtasks /Run), not at the scheduled time.
        var runCommand = "schtasks /Run /TN \"CyvaRioRestart\"";

        try
        {
            var createOutput = await _terminalService.ExecuteCommandAsync(createCommand, CancellationToken.None,
                throwOnError: true, timeout: CommandTimeout);

            _logger.LogInformation("Created restart scheduled task ({TaskName}): {Output}", "CyvaRioRestart",
                createOutput);

            // Runs only if creation succeeded, since throwOnError makes a failed create throw
            // before this line.
            var runOutput = await _terminalService.ExecuteCommandAsync(runCommand, CancellationToken.None,
                throwOnError: true, timeout: CommandTimeout);

            _logger.LogInformation("Triggered restart scheduled task ({TaskName}): {Output}", "CyvaRioRestart",
                runOutput);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed scheduling or triggering restart scheduled task ({TaskName})",
                "CyvaRioRestart");
        }
    }
}
