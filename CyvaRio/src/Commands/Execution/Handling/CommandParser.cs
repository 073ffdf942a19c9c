/*
 * Turns a received CommandDto into a command object by matching its name without regard to case.
 * Each command is created through the service provider so its constructor dependencies are filled,
 * and only then are the DTO's fields copied in. An unknown or missing name is logged and yields
 * null, which the received-commands handler skips.
 */
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Commands.Execution.Ping;
using CyvaRio.Commands.Execution.Settings;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Ordered;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Commands.Execution.Handling;

/// <summary>
/// CommandDto.Command names the command, in any letter case: Ping, Sync, Uninstall (Args holds the
/// delay in minutes) or Package (a package command that is queued when ShouldEnqueue is set).
/// </summary>
internal class CommandParser : ICommandParser
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IPackageCommandMapper _packageCommandMapper;
    private readonly ILogger<CommandParser> _logger;

    public CommandParser(IServiceProvider serviceProvider, IPackageCommandMapper packageCommandMapper, ILogger<CommandParser> logger)
    {
        _serviceProvider = serviceProvider;
        _packageCommandMapper = packageCommandMapper;
        _logger = logger;
    }

    public ICommand Parse(CommandDto commandDto)
    {
        // A null Command makes the switch value null, which matches no case and lands in default.
        switch (commandDto.Command?.ToLowerInvariant())
        {
            case "ping":
                // Ping is returned without the command id, unlike sync and uninstall.
                return Create<PingCommand>();
            case "sync":
                var syncCommand = Create<SyncCommand>();
                syncCommand.Id = commandDto.CommandId;
                return syncCommand;
            case "uninstall":
                var uninstallCommand = Create<UninstallCommand>();
                uninstallCommand.Id = commandDto.CommandId;
                // For example, Args "15" gives a 15-minute delay, and "abc" or null gives a zero
                // delay.
                uninstallCommand.Delay = TimeSpan.FromMinutes(int.TryParse(commandDto.Args, out var minutes) ? minutes : 0);
                return uninstallCommand;
            case "package":
                return ParsePackageCommand(commandDto);
            default:
                _logger.LogWarning("Unknown command {Command}, id: {CommandId}, skipped", commandDto.Command, commandDto.CommandId);
                return null;
        }
    }

    private ICommand ParsePackageCommand(CommandDto commandDto)
    {
        var packageCommand = Create<PackageCommand>();
        _packageCommandMapper.Map(packageCommand, commandDto);
        // Set after the mapper runs, so it is true for every package command whatever the mapper
        // wrote.
        packageCommand.IsFromGui = true;

        if (!commandDto.ShouldEnqueue)
        {
            return packageCommand;
        }

        // When ShouldEnqueue is set, the package command is wrapped in an ordered command that
        // carries the DTO's queue timing values.
        var orderedCommand = Create<OrderedCommand>();
        orderedCommand.Command = packageCommand;
        orderedCommand.WaitForProcessExitTimeoutSeconds = commandDto.WaitForProcessExitTimeoutSeconds;
        orderedCommand.SleepBeforeNextCommandSeconds = commandDto.SleepBeforeNextCommandSeconds;
        orderedCommand.QueueTtlSeconds = commandDto.QueueTtlSeconds;
        return orderedCommand;
    }

    /// <summary>
    /// ActivatorUtilities fills constructor parameters from the container, so these command types
    /// need no registration of their own.
    /// </summary>
    private T Create<T>() => ActivatorUtilities.CreateInstance<T>(_serviceProvider);
}
