/*
 * Handles an uninstall request by asking the platform scheduler to run the agent's uninstall after
 * the given delay, then stopping the host. The host is stopped only when scheduling returns true.
 * A throw or a false result is logged as critical and the agent keeps running, so an unscheduled
 * uninstall never leaves the agent shut down.
 */
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Infra.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Execution.Settings;

public class UninstallCommand(
    IPlatformScheduler platformScheduler,
    IHostApplicationLifetime applicationLifetime,
    ILogger<UninstallCommand> logger)
    : ICommand
{
    private readonly IPlatformScheduler _platformScheduler = platformScheduler;
    private readonly IHostApplicationLifetime _applicationLifetime = applicationLifetime;
    private readonly ILogger<UninstallCommand> _logger = logger;

    public Guid Id { get; set; }
    public TimeSpan Delay { get; set; }

    public async ValueTask Execute()
    {
        _logger.LogInformation("Uninstall command received, id: {Id}, delay: {Delay}", Id, Delay);

        bool scheduled;
        try
        {
            // Passing the ApplicationStopping token lets a host shutdown that is already under way
            // cancel the scheduling call. The resulting exception lands in the catch below.
            scheduled = await _platformScheduler.TryScheduleCyvaRioUninstallWithDelay(
                Delay,
                _applicationLifetime.ApplicationStopping);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Failed to schedule the agent uninstall, id: {Id}. The agent will remain running.", Id);
            return;
        }

        if (!scheduled)
        {
            _logger.LogCritical("Could not schedule the agent uninstall, id: {Id}. The agent will remain running.", Id);
            return;
        }

        _logger.LogInformation("Uninstall scheduled, id: {Id}. Stopping the agent.", Id);
        _applicationLifetime.StopApplication();
    }
}
