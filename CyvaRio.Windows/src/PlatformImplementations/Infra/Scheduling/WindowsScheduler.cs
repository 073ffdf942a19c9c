/*
 * Schedules a one-time silent uninstall of the installed CyvaRio MSI through Windows Task
 * Scheduler. It first resolves the product code, then computes a start time from the local clock
 * and the delay. Three commands run in order: schtasks creates the task as SYSTEM, PowerShell
 * allows it to run on battery, and, for a zero or negative delay, schtasks starts it at once. Only
 * the first three steps (resolving, placing the time, creating the task) return false on failure;
 * the later steps just log warnings.
 */
using System.Globalization;
using System.Runtime.Versioning;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Infra.Terminal;
using CyvaRio.Infra.Time;
using CyvaRio.Windows.PlatformImplementations.Infra.Msi;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Scheduling;

[SupportedOSPlatform("Windows")]
internal sealed class WindowsScheduler : IPlatformScheduler
{
    private const string CyvaRioUninstallTaskName = "CyvaRioUninstall";
    private const double UninstallDelayCapMinutes = 60;
    private const long UninstallTaskIntervalTicks = 600000000L;
    private const int UninstallDayEndHour = 23;
    private const int UninstallDayEndMinute = 59;

    private readonly IMsiProductCodeResolver _productCodeResolver;
    private readonly ITerminalService _terminalService;
    private readonly ITimeProvider _timeProvider;
    private readonly ILogger<WindowsScheduler> _logger;
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

    public WindowsScheduler(
        IMsiProductCodeResolver productCodeResolver,
        ITerminalService terminalService,
        ITimeProvider timeProvider,
        ILogger<WindowsScheduler> logger)
    {
        _productCodeResolver = productCodeResolver;
        _terminalService = terminalService;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async ValueTask<bool> TryScheduleCyvaRioUninstallWithDelay(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (!_productCodeResolver.TryResolveCyvaRioProductCode(out var productCode))
        {
            _logger.LogError("Cannot schedule the CyvaRio uninstall: the MSI ProductCode could not be resolved");
            return false;
        }

        // A zero or negative delay still goes through CalculateRunAt, which treats it as one
        // minute; that time becomes the trigger, and the task is also started at once below.
        var immediate = delay <= TimeSpan.Zero;
        var runAt = CalculateRunAt(_timeProvider.GetLocalTime(), delay);
        // Only a delayed request fails for lack of time left in the day; an immediate one falls
        // back to the current time.
        if (runAt is null && !immediate)
        {
            _logger.LogError("Cannot schedule the CyvaRio uninstall: too little of the day is left to place the task");
            return false;
        }

        runAt ??= _timeProvider.GetLocalTime(); // immediate: runs now regardless
        var createTaskCommand = BuildCreateTaskCommand(productCode!, runAt.Value);

        try
        {
            // throwOnError true turns a failing schtasks call into an exception, so every creation
            // failure reaches the catch and returns false.
            var output = await _terminalService.ExecuteCommandAsync(
                createTaskCommand,
                cancellationToken,
                throwOnError: true,
                timeout: CommandTimeout);

            _logger.LogInformation(
                "Created uninstall scheduled task ({TaskName}) for {RunAt} to remove product {ProductCode}: {Output}",
                CyvaRioUninstallTaskName,
                runAt,
                productCode,
                output);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed creating the uninstall scheduled task ({TaskName})", CyvaRioUninstallTaskName);
            return false;
        }

        // This must follow creation because it looks the task up by name, and its failure does not
        // undo the scheduled task.
        await AllowRunningOnBatteryAsync(cancellationToken);

        if (immediate)
        {
            await RunTaskNowAsync(cancellationToken);
        }

        return true;
    }

    // Starts the task that was just created without waiting for its trigger.
    private async ValueTask RunTaskNowAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _terminalService.ExecuteCommandAsync(
                $"schtasks /Run /TN \"{CyvaRioUninstallTaskName}\"",
                cancellationToken,
                throwOnError: true,
                timeout: CommandTimeout);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to run the uninstall scheduled task ({TaskName}) immediately; it remains scheduled as a fallback", CyvaRioUninstallTaskName);
        }
    }

    // The task defaults refuse to start on battery power and stop the task when the device switches to battery.
    // Clearing both flags lets the uninstall run on battery-powered devices.
    private async ValueTask AllowRunningOnBatteryAsync(CancellationToken cancellationToken)
    {
        var command =
            "powershell -NoProfile -NonInteractive -Command \"" +
            $"$s = (Get-ScheduledTask -TaskName '{CyvaRioUninstallTaskName}').Settings; " +
            "$s.DisallowStartIfOnBatteries = $false; $s.StopIfGoingOnBatteries = $false; " +
            $"Set-ScheduledTask -TaskName '{CyvaRioUninstallTaskName}' -Settings $s | Out-Null\"";

        try
        {
            await _terminalService.ExecuteCommandAsync(
                command,
                cancellationToken,
                throwOnError: true,
                timeout: CommandTimeout);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to allow the uninstall scheduled task ({TaskName}) to run on battery power", CyvaRioUninstallTaskName);
        }
    }

    // The delay is clamped to 1..60 minutes, rounded up to the next 10-minute mark and capped at 23:59 of today.
    // Returns null when less than a minute would remain before the start time.
    private static DateTimeOffset? CalculateRunAt(DateTimeOffset now, TimeSpan delay)
    {
        // Delays of one minute or less, including negative ones, become 1; longer ones are
        // truncated to whole minutes and capped at 60, so 5.7 minutes gives 5 and 90 gives 60.
        var capMinutes = delay.TotalMinutes <= 1 ? 1 : (int)Math.Min(delay.TotalMinutes, UninstallDelayCapMinutes);

        var runAt = now.AddMinutes(capMinutes);
        // DateTimeOffset.Ticks counts clock time in now's offset, so the rounding aligns to the
        // local clock; a time already on a multiple stays unchanged.
        var ticksRemainder = runAt.Ticks % UninstallTaskIntervalTicks;
        if (ticksRemainder != 0)
        {
            runAt = runAt.AddTicks(UninstallTaskIntervalTicks - ticksRemainder);
        }

        // Ceiling at 23:59 of today, in the offset of `now`.
        var endOfDay = new DateTimeOffset(now.Year, now.Month, now.Day, UninstallDayEndHour, UninstallDayEndMinute, 0, now.Offset);
        // The ceiling can place the task earlier than now plus the delay; for example, at 23:30
        // with a 60-minute delay the task runs at 23:59.
        if (runAt > endOfDay)
        {
            runAt = endOfDay;
        }

        // Example: at 23:58:30 the capped time is 23:59, only 30 seconds ahead, so null is
        // returned.
        return runAt - now < TimeSpan.FromMinutes(1) ? null : runAt;
    }

    private static string BuildCreateTaskCommand(string productCode, DateTimeOffset runAt)
    {
        // Only hour and minute are passed, with no start date, which is why the 23:59 ceiling
        // keeps the run time within the current day.
        var startTime = runAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        // /F overwrites any existing task of the same name, so repeated calls leave a single task,
        // and msiexec /x with /qn /norestart removes the product silently without a reboot.
        return $"schtasks /Create /TN \"{CyvaRioUninstallTaskName}\" /TR \"msiexec.exe /x{productCode} /qn /norestart\" " +
               $"/SC ONCE /ST {startTime} /RU SYSTEM /RL HIGHEST /F";
    }
}
