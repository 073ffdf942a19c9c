/*
 * Payload listing commands waiting for the agent. Each command carries its id, name, arguments and
 * signature, plus a download URL, version and checksum for each target: Windows, Mac,
 * cross-platform and WinDotNet472.
 */
namespace CyvaRio.Apis.Responses;

public class PendingCommandsResponse
{
    public IEnumerable<PendingCommandDto> Commands { get; set; }

    public class PendingCommandDto
    {
        public Guid CommandId { get; set; }

        public string Args { get; set; }

        public string Command { get; set; }

        public string WindowsPackageVersion { get; set; }

        public string WindowsDownloadUrl { get; set; }

        public string WindowsChecksum { get; set; }

        // for downwards backwards compatibility.
        // old MSI packages have 'ChecksumWin' property and not 'WindowsChecksum'.
        public string ChecksumWin { get; set; }

        public string CrossPlatformDownloadUrl { get; set; }

        /// <summary>
        /// The cross-platform version is named CrossPlatformVersion here, unlike the PackageVersion
        /// names used for the Windows and Mac targets.
        /// </summary>
        public string CrossPlatformVersion { get; set; }

        public string CrossPlatformChecksum { get; set; }

        public string MacPackageVersion { get; set; }

        public string MacDownloadUrl { get; set; }

        public string MacChecksum { get; set; }

        // for downwards backwards compatibility.
        // old MSI packages have 'ChecksumMac' property and not 'MacChecksum'.
        public string ChecksumMac { get; set; }

        public string Signature { get; set; }

        public bool ShouldEnqueue { get; set; }

        /// <summary>
        /// Optional timing values in seconds, where null means no value was sent.
        /// </summary>
        public int? WaitForProcessExitTimeoutSeconds { get; set; }

        public int? SleepBeforeNextCommandSeconds { get; set; }

        public int? QueueTtlSeconds { get; set; }

        public string PackageName { get; set; }

        public string PackageExecutableParameters { get; set; }

        public string CrossPlatformParameters { get; set; }

        public bool IsWindowsCrossPlatform { get; set; }

        public bool IsMacCrossPlatform { get; set; }

        /// <summary>
        /// The WinDotNet472 fields form one more target set and are named differently from the
        /// other sets.
        /// </summary>
        public string WinDotNet472DownloadUrl { get; set; }

        public string WinDotNet472Version { get; set; }

        public string WinDotNet472Checksum { get; set; }
    }
}
