/*
 * Carries one recurring command as listed in the agent settings. It holds the command id, an
 * interval in seconds, a name, run arguments and a signature. It also holds package download URL,
 * version and checksum fields for Windows, Mac, cross-platform and WinDotNet472.
 * RecurringCommandsRunner verifies the signature and hands the rest to a package command mapper.
 */
namespace CyvaRio.Commands.Recurring
{
    public record RecurringCommandDto
    {
        public System.Guid CommandId { get; set; }

        /// <summary>
        /// The runner converts this with TimeSpan.FromSeconds. If the value changes for a running
        /// command id, that command's instance is replaced.
        /// </summary>
        public int IntervalSeconds { get; set; }

        public string Name { get; set; }

        public string RunArguments { get; set; }

        public string CrossPlatformArguments { get; set; }

        public string? WindowsPackageVersion { get; set; }

        public string? WindowsDownloadUrl { get; set; }

        public string? WindowsChecksum { get; set; }

        public string? MacPackageVersion { get; set; }

        public string? MacDownloadUrl { get; set; }

        public string? MacChecksum { get; set; }

        public string? CrossPlatformDownloadUrl { get; set; }

        public string? CrossPlatformPackageVersion { get; set; }

        public string? CrossPlatformChecksum { get; set; }
        
        public bool IsWindowsCrossPlatform { get; set; }
        
        public bool IsMacCrossPlatform { get; set; }
        
        /// <summary>
        /// Checked against Name followed directly by RunArguments. No other field is part of the
        /// signed text.
        /// </summary>
        public string Signature { get; set; }
        
        public string? WinDotNet472DownloadUrl { get; set; }
        public string? WinDotNet472Version { get; set; }
        public string? WinDotNet472Checksum { get; set; }
    }
}
