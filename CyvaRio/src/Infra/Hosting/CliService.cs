using CyvaRio.Cli;
using Microsoft.Extensions.Hosting;

namespace CyvaRio.Infra.Hosting;

/// <summary>
/// Runs the command line's verb, hands its exit code to the process and stops the application.
/// </summary>
internal sealed class CliService(IAgentCommandLineProcessor agentCommandLineProcessor,
    IHostApplicationLifetime hostApplicationLifetime) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            Environment.ExitCode = await agentCommandLineProcessor.RunCliCommand(stoppingToken);
        }
        finally
        {
            hostApplicationLifetime.StopApplication();
        }
    }
}
