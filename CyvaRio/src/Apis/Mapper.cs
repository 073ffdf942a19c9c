/*
 * Converts API response objects into the settings and command models the rest of the agent uses.
 * Each of the two internal methods takes one response and builds a new model mostly by copying
 * fields one to one, with no shared state and no required call order. Command lists are projected
 * with LINQ Select, so the returned models hold deferred sequences that are mapped again on each
 * enumeration rather than materialized lists.
 */
using CyvaRio.Apis.Responses;

using System.Collections.Generic;
using System.Linq;

namespace CyvaRio.Apis;

static class Mapper
{
    /// <summary>
    /// The response and its CommandsSignatureSettings and SubscribeSettings objects must be
    /// non-null, because their members are read directly and a null one throws
    /// NullReferenceException.
    /// </summary>
    internal static Settings.Models.AgentSyncDataDto MapSettingsResponse(AgentSettingsResponse response)
    {
        // Any status outside the three named values, such as an integer cast to the enum, falls
        // back to Active instead of throwing.
        Settings.Models.AgentStatus MapStatus(AgentSettingsResponse.AgentStatus status) => status switch
        {
            AgentSettingsResponse.AgentStatus.New => Settings.Models.AgentStatus.New,
            AgentSettingsResponse.AgentStatus.Active => Settings.Models.AgentStatus.Active,
            AgentSettingsResponse.AgentStatus.NotActive => Settings.Models.AgentStatus.NotActive,
            _ => Settings.Models.AgentStatus.Active
        };
        // Copies each recurring command field by field, but some source names differ:
        // CrossPlatformRunArguments becomes CrossPlatformArguments and the Windows472 fields
        // become the WinDotNet472 fields. Select throws ArgumentNullException if the source
        // sequence is null.
        IEnumerable<Commands.Recurring.RecurringCommandDto> MapRecurringCommands(IEnumerable<AgentSettingsResponse.RecurringCommandDto> recurringCommands) =>
            recurringCommands.Select(x => new Commands.Recurring.RecurringCommandDto
            {
                CommandId = x.CommandId,
                CrossPlatformArguments = x.CrossPlatformRunArguments,
                CrossPlatformChecksum = x.CrossPlatformChecksum,
                CrossPlatformDownloadUrl = x.CrossPlatformDownloadUrl,
                CrossPlatformPackageVersion = x.CrossPlatformPackageVersion,
                IntervalSeconds = x.IntervalSeconds,
                IsMacCrossPlatform = x.IsMacCrossPlatform,
                IsWindowsCrossPlatform = x.IsWindowsCrossPlatform,
                MacChecksum = x.MacChecksum,
                MacDownloadUrl = x.MacDownloadUrl,
                MacPackageVersion = x.MacPackageVersion,
                Name = x.Name,
                RunArguments = x.RunArguments,
                Signature = x.Signature,
                WindowsChecksum = x.WindowsChecksum,
                WindowsDownloadUrl = x.WindowsDownloadUrl,
                WindowsPackageVersion = x.WindowsPackageVersion,
                WinDotNet472DownloadUrl = x.Windows472DownloadUrl,
                WinDotNet472Version = x.Windows472PackageVersion,
                WinDotNet472Checksum = x.Windows472Checksum
            });
        // The three PubNub values are regrouped from SubscribeSettings into a nested settings
        // object. RecurringCommands stays lazy, so items later added to the response's list appear
        // when the result is enumerated, and each enumeration creates new DTOs.
        return new()
        {
            Status = MapStatus(response.Status),
            Environment = response.Environment,
            CommandsSignaturePublicKey = response.CommandsSignatureSettings.SignaturePublicKey,
            PubNubSettings = new()
            {
                SubscribeKey = response.SubscribeSettings.PubNubSubscribeKey,
                CustomOrigin = response.SubscribeSettings.PubNubCustomOrigin,
                PresenceTimeout = response.SubscribeSettings.PubNubPresenceTimeout
            },
            RecurringCommands = MapRecurringCommands(response.RecurringCommands),
            Token = response.Token,
            LogVerbosity = response.LogVerbosity,
            CustomerId = response.CustomerId,
            FolderId = response.FolderId,
            IotWatchdogEnabled = response.IotWatchdogEnabled,
            UninstallPreventionEnabled = response.UninstallPreventionEnabled
        };
    }


    /// <summary>
    /// response.Commands must be non-null, since Select throws ArgumentNullException on a null
    /// source.
    /// </summary>
    internal static Commands.Models.AgentPendingCommandsDto MapPendingCommandsResponse(PendingCommandsResponse response)
    {
        // Unlike the recurring mapping, every field keeps the same name on both sides. Because
        // Select is deferred, each enumeration of Commands yields fresh CommandDto instances.
        var pendingCommands = response.Commands.Select(x =>
            new Commands.Models.CommandDto
            {
                Args = x.Args,
                ChecksumMac = x.ChecksumMac,
                ChecksumWin = x.ChecksumWin,
                Command = x.Command,
                CommandId = x.CommandId,
                CrossPlatformChecksum = x.CrossPlatformChecksum,
                CrossPlatformDownloadUrl = x.CrossPlatformDownloadUrl,
                CrossPlatformParameters = x.CrossPlatformParameters,
                CrossPlatformVersion = x.CrossPlatformVersion,
                IsMacCrossPlatform = x.IsMacCrossPlatform,
                IsWindowsCrossPlatform = x.IsWindowsCrossPlatform,
                MacPackageVersion = x.MacPackageVersion,
                MacChecksum = x.MacChecksum,
                MacDownloadUrl = x.MacDownloadUrl,
                PackageExecutableParameters = x.PackageExecutableParameters,
                PackageName = x.PackageName,
                ShouldEnqueue = x.ShouldEnqueue,
                Signature = x.Signature,
                SleepBeforeNextCommandSeconds = x.SleepBeforeNextCommandSeconds,
                WaitForProcessExitTimeoutSeconds = x.WaitForProcessExitTimeoutSeconds,
                QueueTtlSeconds = x.QueueTtlSeconds,
                WindowsDownloadUrl = x.WindowsDownloadUrl,
                WindowsChecksum = x.WindowsChecksum,
                WindowsPackageVersion = x.WindowsPackageVersion,
                WinDotNet472DownloadUrl = x.WinDotNet472DownloadUrl,
                WinDotNet472Version = x.WinDotNet472Version,
                WinDotNet472Checksum = x.WinDotNet472Checksum
            });
        return new()
        {
            Commands = pendingCommands,
        };
    }
}
