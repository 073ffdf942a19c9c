/*
 * Keeps the set of running recurring commands in step with the agent settings. On agent start and
 * on each settings update, it rebuilds the set from the settings' command list. An entry must pass
 * signature verification and be eligible to run. A command whose id and interval match a running
 * one keeps that running instance and only takes the new package command. A new or re-timed
 * command gets a freshly started instance. Anything not carried over is disposed. On system
 * resume, every running command is asked to restart if overdue, and Dispose stops them all.
 */
using System.Diagnostics.CodeAnalysis;
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Infra.Serializers;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Commands.Recurring
{
    internal class RecurringCommandsRunner(
        IAgentSettings agentSettings,
        IPackageCommandMapper packageCommandMapper,
        ICommandSignatureVerifier commandSignatureVerifier,
        IServiceProvider serviceProvider,
        IJsonifier jsonifier,
        ILogger<RecurringCommandsRunner> logger)
        : IRecurringCommandsRunner
    {
        /// <summary>
        /// Starts empty. Each rebuild removes the instances it reuses or replaces, disposes what
        /// remains, then swaps in the new list.
        /// </summary>
        private List<RecurringCommand> _recurringCommands = new();

        public ValueTask Handle(AgentStartingEvent notification)
        {
            // At startup nothing runs unless the agent is Active with a command list. Otherwise
            // the set stays empty.
            if (agentSettings.Status == AgentStatus.Active && agentSettings.RecurringCommands is not null)
            {
                RunRecurring(agentSettings.RecurringCommands);
            }

            return ValueTask.CompletedTask;
        }
        
        public ValueTask Handle(AgentSettingsUpdated settingsReceived)
        {
            // An empty sequence carries nothing over, so every running command is disposed.
            if (agentSettings.Status == AgentStatus.NotActive || agentSettings.RecurringCommands is null)
            {
                RunRecurring(Enumerable.Empty<RecurringCommandDto>());
            }
            else
            {
                RunRecurring(agentSettings.RecurringCommands);
            }

            return ValueTask.CompletedTask;
        }

        internal IReadOnlyList<RecurringCommand> ActiveRecurringCommands => _recurringCommands;

        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(RecurringCommandDto))]
        private void RunRecurring(IEnumerable<RecurringCommandDto> recurringCommandsDtos)
        {
            var newRecurringCommands = new List<RecurringCommand>();

            foreach (var recurringCommandDto in recurringCommandsDtos)
            {
                try
                {
                    // Only Name plus RunArguments are verified, e.g. "scan" and "-q" as "scan-q".
                    // A rejected or ineligible entry is skipped, so a running instance with its id
                    // stays in the old list and is disposed below.
                    if (!commandSignatureVerifier.Verify(
                            recurringCommandDto.Name + recurringCommandDto.RunArguments,
                            recurringCommandDto.Signature))
                    {
                        logger.LogCritical("Invalid command signature, id: {Command}", jsonifier.Serialize(recurringCommandDto));
                        continue;
                    }

                    var recurringCommand = CreateRecurringCommand(recurringCommandDto);
                    if (!recurringCommand.EligibleToRun)
                    {
                        continue;
                    }

                    // Matching is by id only. If the same id appears twice, the second entry finds
                    // nothing, because the first already removed the match, and it starts a
                    // separate instance.
                    var existingCommand =
                        _recurringCommands.Find(r => r.PackageCommand.Id == recurringCommandDto.CommandId);

                    var existed = existingCommand is not null;
                    // Same id and interval: the running instance continues without a restart. The
                    // newly created instance is dropped unstarted.
                    if (existed && existingCommand!.Interval == recurringCommand.Interval)
                    {
                        // Removing it from the old list keeps DisposeRecurringCommands from
                        // disposing an instance carried into the new list.
                        _recurringCommands.Remove(existingCommand);
                        existingCommand.PackageCommand = recurringCommand.PackageCommand;
                        newRecurringCommands.Add(existingCommand);
                        continue;
                    }

                    if (existed)
                    {
                        logger.LogInformation(
                            "Recurring command {CommandId} interval changed from {OldInterval} to {NewInterval}, restarting execution loop",
                            recurringCommandDto.CommandId, existingCommand!.Interval, recurringCommand.Interval);
                        // Removed before disposal so the old instance is not disposed a second
                        // time below.
                        _recurringCommands.Remove(existingCommand);
                        existingCommand.Dispose();
                    }

                    recurringCommand.Start();
                    newRecurringCommands.Add(recurringCommand);
                }
                catch (Exception exception)
                {
                    // A failure skips only this entry. Its old instance, if still in the old list,
                    // is disposed below.
                    logger.LogError(exception, "Failed to handle recurring command, id: {CommandId}", recurringCommandDto.CommandId);
                }
            }

            // What remains was dropped from the settings, rejected, ineligible or failed, and is
            // disposed before the swap.
            DisposeRecurringCommands();

            Interlocked.Exchange(ref _recurringCommands, newRecurringCommands);
        }

        private RecurringCommand CreateRecurringCommand(RecurringCommandDto recurringCommandDto)
        {
            var recurringCommand = ActivatorUtilities.CreateInstance<RecurringCommand>(serviceProvider);
            // IntervalSeconds 300 gives five minutes, the value compared with a running instance's
            // Interval.
            recurringCommand.Interval = TimeSpan.FromSeconds(recurringCommandDto.IntervalSeconds);

            recurringCommand.PackageCommand = ActivatorUtilities.CreateInstance<PackageCommand>(serviceProvider);
            packageCommandMapper.Map(recurringCommand.PackageCommand, recurringCommandDto);
            // Set after mapping, so it is false whatever the mapper wrote.
            recurringCommand.PackageCommand.IsFromGui = false;

            return recurringCommand;
        }
        
        public ValueTask Handle(SystemResumedEvent notification)
        {
            logger.LogInformation("System resumed, checking {Count} recurring commands for overdue execution", _recurringCommands.Count);
            // Each command decides itself in RestartIfOverdue whether it missed a run while the
            // system slept.
            foreach (var command in _recurringCommands)
            {
                command.RestartIfOverdue();
            }

            return ValueTask.CompletedTask;
        }

        public void Dispose()
        {
            if (!_recurringCommands.Any())
            {
                return;
            }

            DisposeRecurringCommands();
        }

        private void DisposeRecurringCommands()
        {
            // Disposes the commands concurrently and leaves the list itself unchanged.
            Parallel.ForEach(_recurringCommands, command => { command.Dispose(); });
        }
    }
}
