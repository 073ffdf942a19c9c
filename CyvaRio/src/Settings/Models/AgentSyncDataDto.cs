/*
 * Implements IAgentDataDto with the same settings fields as AgentSettingsReceived plus a Token.
 * Here Status is not nullable, so it always holds a value.
 */
using System.Text.Json.Serialization;
using CyvaRio.Commands.Receivers.PubNub;
using CyvaRio.Commands.Recurring;
using CyvaRio.Infra.Serialization;

namespace CyvaRio.Settings.Models;

public class AgentSyncDataDto:IAgentDataDto
{
   public AgentStatus Status { get; set; }

   /// <summary>
   /// Uses the same list converter as AgentSettingsReceived, so both types handle recurring
   /// commands alike.
   /// </summary>
   [JsonConverter(typeof(ListJsonConverter<object>))]
   public IEnumerable<RecurringCommandDto> RecurringCommands { get; set; } = default!;

   public PubNubSettings? PubNubSettings { get; set; }

   public string CommandsSignaturePublicKey { get; set; } = default!;

   public string Environment { get; set; } = default!;

   /// <summary>
   /// Token appears only in this type, not in AgentSettingsReceived.
   /// </summary>
   public string Token { get; set; } = default!;

   public string LogVerbosity { get; set; } = default!;

   public long? CustomerId { get; set; }

   public long? FolderId { get;  set; }

   public bool? IotWatchdogEnabled { get; set; }

   public bool? UninstallPreventionEnabled { get; set; }
}
