/*
 * Parses arguments into an IAgentOptions type and runs a CLI command for an exit code.
 */
using System.Threading;
using System.Threading.Tasks;
using CyvaRio.Cli.Options;

namespace CyvaRio.Cli;

public interface IAgentCommandLineProcessor
{
    T ProcessArgs<T>() where T : IAgentOptions;

    ValueTask<int> RunCliCommand(CancellationToken stoppingToken);
}
