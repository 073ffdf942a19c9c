/*
 * Settings payload for the agent: its status, recurring commands, subscribe settings, the public
 * key for command signatures, environment, token, log verbosity, and optional customer, folder and
 * feature values. The nested types group per-command package data and per-feature settings. The
 * nullable fields can arrive unset, so a null must be handled as absent rather than read as false
 * or zero.
 */
namespace CyvaRio.Apis.Responses;

public class AgentSettingsResponse
{
    public AgentStatus Status { get; set; }

    public IEnumerable<RecurringCommandDto> RecurringCommands { get; set; }

    public SubscribeSettingsDto SubscribeSettings { get; set; }

    public SignatureSettingsDto CommandsSignatureSettings { get; set; }

    public string Environment { get; set; }

    public string Token { get; set; }

    public string LogVerbosity { get; set; }

    public long? CustomerId { get; set; }

    public long? FolderId { get; set; }

    public bool? IotWatchdogEnabled { get; set; }

    public bool? UninstallPreventionEnabled { get; set; }

    public enum AgentStatus
    {
        New,
        Active,
        NotActive
    }

    /// <summary>
    /// Each recurring command holds an interval in seconds, run arguments, a signature, and a
    /// version, download URL and checksum for each target: Windows, Mac, cross-platform and
    /// Windows472.
    /// </summary>
    public class RecurringCommandDto
    {
        public Guid CommandId { get; set; }

        public int IntervalSeconds { get; set; }

        public string Name { get; set; }

        public string RunArguments { get; set; }

        public string CrossPlatformRunArguments { get; set; }

        public string WindowsPackageVersion { get; set; }

        public string WindowsDownloadUrl { get; set; }

        public string WindowsChecksum { get; set; }

        public string MacPackageVersion { get; set; }

        public string MacDownloadUrl { get; set; }

        public string MacChecksum { get; set; }

        public string Signature { get; set; }

        public string CrossPlatformPackageVersion { get; set; }

        public string CrossPlatformDownloadUrl { get; set; }

        public string CrossPlatformChecksum { get; set; }

        public bool IsWindowsCrossPlatform { get; set; }

        public bool IsMacCrossPlatform { get; set; }

        public string Windows472PackageVersion { get; set; }

        public string Windows472DownloadUrl { get; set; }

        public string Windows472Checksum { get; set; }
    }

    public class SubscribeSettingsDto
    {
        public string PubNubSubscribeKey { get; set; }

        public string PubNubCustomOrigin { get; set; }

        /// <summary>
        /// Left null when no presence timeout is given.
        /// </summary>
        public int? PubNubPresenceTimeout { get; set; }
    }

    public class SignatureSettingsDto
    {
        public string SignaturePublicKey { get; set; }
    }
}
