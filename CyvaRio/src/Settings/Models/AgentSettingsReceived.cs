/*
 * Holds agent settings as received, with nullable flags and ids so that absent values stay null.
 * AgentSettingsUpdated has no members.
 */
using System.Text.Json.Serialization;
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Commands.Recurring;
using CyvaRio.Infra.Serialization;

namespace CyvaRio.Settings.Models;

public class AgentSettingsReceived
{
   public AgentStatus? Status { get; set; }

   /// <summary>
   /// The recurring-command list is read and written through ListJsonConverter rather than the
   /// default serializer.
   /// </summary>
   [JsonConverter(typeof(ListJsonConverter<object>))]
   public IEnumerable<RecurringCommandDto> RecurringCommands { get; set; } = default!;

   public PubNubSettings? PubNubSettings { get; set; }

   public string CommandsSignaturePublicKey { get; set; } = default!;

   public string Environment { get; set; } = default!;

   public string LogVerbosity { get; set; } = default!;

   public long? CustomerId { get; set; }

   public long? FolderId { get; set; }

   public bool? IotWatchdogEnabled { get; set; }

   public bool? UninstallPreventionEnabled { get; set; }
}


public class AgentSettingsUpdated
{
}
