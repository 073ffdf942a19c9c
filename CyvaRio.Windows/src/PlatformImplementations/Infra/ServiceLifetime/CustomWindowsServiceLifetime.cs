/*
 * Replaces the default Windows service lifetime so that power events sent to the service, such as
 * suspend or resume, are logged before the base class handles them. Its two constructors mirror
 * those of WindowsServiceLifetime, with and without Windows service options, and both build the
 * logger from the injected factory. Program registers it as the IHostLifetime in service mode.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CyvaRio.Windows.PlatformImplementations.Infra.ServiceLifetime;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CustomWindowsServiceLifetime : WindowsServiceLifetime
{
    /// <summary>
    /// Declared nullable and set only by CreateLogger; the null-conditional call in OnPowerEvent
    /// tolerates it being unset.
    /// </summary>
    private ILogger<CustomWindowsServiceLifetime>? _logger;

    public CustomWindowsServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
    {
        CreateLogger(loggerFactory);
    }

    public CustomWindowsServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        CreateLogger(loggerFactory);
    }

    private void CreateLogger(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<CustomWindowsServiceLifetime>();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        _logger?.LogInformation("Windows OnPowerEvent, power status is: {PowerStatus}", powerStatus);
        // The base result is returned unchanged, so the logging has no effect on how the event is
        // answered.
        return base.OnPowerEvent(powerStatus);
    }
}
