/*
 * Adapts PubNub's IPubnubLogger to a private Serilog logger that writes to its own file under the
 * logging directory. Each interface method passes its text unchanged to the matching Serilog
 * level, and the shared level switch filters what gets written.
 */
using CyvaRio.Infra.FileAbstraction;
using PubnubApi;
using Serilog;
using Serilog.Core;

namespace CyvaRio.Commands.Receivers.PubNub
{
    public class PubnubLog : IPubnubLogger
    {
        private readonly Logger _logger;

        public PubnubLog(IFileLocations fileLocations, LoggingLevelSwitch loggingLevelSwitch)
        {
            // Separate log file for PubNub output. The shared level switch controls it at runtime.
            // Files roll at 5 MiB (1048576 * 5), two are kept, and writes reach disk at least once
            // a minute.
            _logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(loggingLevelSwitch)
                .WriteTo.File(
                    Path.Combine(fileLocations.Logging, "pubnubLog.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message}{NewLine}",
                    levelSwitch: loggingLevelSwitch,
                    fileSizeLimitBytes: 1048576 * 5,
                    rollOnFileSizeLimit: true,
                    flushToDiskInterval: TimeSpan.FromMinutes(1),
                    retainedFileCountLimit: 2)
                .CreateLogger();
        }

        public void Trace(string logText)
        {
            // Serilog has no Trace level, so trace text goes to Verbose, the lowest level, and is
            // written only when the switch allows Verbose.
            _logger.Verbose(logText);
        }

        public void Debug(string logText)
        {
            _logger.Debug(logText);
        }

        public void Info(string logText)
        {
            _logger.Information(logText);
        }

        public void Warn(string logText)
        {
            _logger.Warning(logText);
        }

        public void Error(string logText)
        {
            // Text is passed as the message template, so any braces in it are read as Serilog
            // placeholders.
            _logger.Error(logText);
        }
    }
}
