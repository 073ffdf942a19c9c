/*
 * Stores agent settings as JSON in a main file, with a backup copy in the same settings folder.
 * Write serializes to a temporary file and moves it over the main file under a retry pipeline. It
 * copies the main file to the backup only when no backup remains and the new file reads back. It
 * then restricts write access on both files. Read tries the main file, then the backup, and
 * returns null if neither loads. Read and backup failures are logged and swallowed, while rename
 * and permission failures are logged and rethrown to the caller.
 */
using System.Diagnostics.CodeAnalysis;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Hosting;
using CyvaRio.Infra.Serializers;
using Polly;
using System;

namespace CyvaRio.Settings.Repository
{
    public class AgentSettingsRepository : IAgentSettingsRepository
    {
        private readonly string _repoPath;
        private readonly string _backupPath;
        private readonly IApplicationStoppingToken _applicationStoppingToken;
        private readonly IJsonifier _jsonifier;
        private readonly ILogger<AgentSettingsRepository> _logger;
        private readonly ResiliencePipeline _retryPipeline;
        private readonly IFilePermissionsService _filePermissionsService;

        public AgentSettingsRepository(IFileLocations fileLocations,
            IApplicationStoppingToken applicationStoppingToken,
            IJsonifier jsonifier,
            ILogger<AgentSettingsRepository> logger,
            IFilePermissionsService filePermissionsService)
        {
            _applicationStoppingToken = applicationStoppingToken;
            _jsonifier = jsonifier;
            _logger = logger;
            _filePermissionsService = filePermissionsService;
            _repoPath = Path.Combine(fileLocations.Settings, ".settings.json");
            _backupPath = Path.Combine(fileLocations.Settings, ".settings.backup.json");

            // Up to 3 retries, so 4 attempts in all, each 100 ms apart. Retries cover IO,
            // access-denied and missing-directory errors, plus any exception whose HResult marks a
            // sharing violation. Any other exception fails at once, and the worst case adds about
            // 300 ms of waiting.
            _retryPipeline = new ResiliencePipelineBuilder()
                .AddRetry(new Polly.Retry.RetryStrategyOptions
                {
                    ShouldHandle = new PredicateBuilder()
                        .Handle<System.IO.IOException>()
                        .Handle<UnauthorizedAccessException>()
                        .Handle<DirectoryNotFoundException>()
                        .Handle<Exception>(ex => ex.HResult == unchecked((int)0x80070020)), // ERROR_SHARING_VIOLATION
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromMilliseconds(100),
                    BackoffType = DelayBackoffType.Constant,
                    OnRetry = args =>
                    {
                        _logger.LogWarning(
                            "Retry attempt {AttemptNumber} for file operation. Exception: {Exception}",
                            args.AttemptNumber,
                            args.Outcome.Exception?.Message);
                        return ValueTask.CompletedTask;
                    }
                })
                .Build();
        }

        /// <summary>
        /// Keeps all members of AgentSettingsDto when the app is trimmed, since the serializer
        /// reaches them only at run time.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(AgentSettingsDto))]
        public async ValueTask<AgentSettingsDto> Read()
        {
            // A null result covers a missing file as well as a read or parse failure, so both fall
            // through to the backup.
            var result = await TryReadSettingsFile(_repoPath, "main settings");
            if (result != null)
            {
                return result;
            }

            _logger.LogWarning("Main settings file read failed, attempting to read from backup: {BackupPath}", _backupPath);

            result = await TryReadSettingsFile(_backupPath, "backup settings");
            if (result != null)
            {
                _logger.LogInformation("Successfully loaded settings from backup file");
                return result;
            }

            _logger.LogError("Both main and backup settings files are unavailable or corrupted");
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing, so callers treat a corrupt file the same as a missing
        /// one. A cancellation during the read also lands in the catch and yields null.
        /// </summary>
        private async ValueTask<AgentSettingsDto> TryReadSettingsFile(string filePath, string fileDescription)
        {
            if (!File.Exists(filePath))
            {
                _logger.LogDebug("{FileDescription} file not found: {Path}", fileDescription, filePath);
                return null;
            }

            try
            {
                var json = await File.ReadAllTextAsync(filePath, _applicationStoppingToken.ApplicationStopping);
                var settings = _jsonifier.Deserialize<AgentSettingsDto>(json);
                _logger.LogDebug("Successfully read {FileDescription} from {Path}", fileDescription, filePath);
                return settings;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to read or deserialize {FileDescription} from {Path}", fileDescription, filePath);
                return null;
            }
        }

        /// <summary>
        /// Checks the main file only; settings that survive only in the backup count as absent
        /// here, so InitialSettingsBuilder would not take its existing-settings path.
        /// </summary>
        public bool IsSettingsExists()
        {
            return File.Exists(_repoPath);
        }

        /// <summary>
        /// A partly written temp file never replaces the main file; if the temp write throws,
        /// nothing is moved and the exception reaches the caller.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(AgentSettingsDto))]
        public async Task Write(AgentSettingsDto settings, bool deleteExistingBackup = false)
        {
            // The temp file sits beside the main file, so the move is a rename within one folder.
            var tempPath = _repoPath + ".tmp";
            var json = _jsonifier.Serialize(settings);

            // Step 1: Write to temporary file
            await File.WriteAllTextAsync(tempPath, json, _applicationStoppingToken.ApplicationStopping);

            // Step 2: Rename temp file to main file with retry logic
            await RenameFileWithRetry(tempPath, _repoPath);

            // Step 3: Create backup from the successfully written and validated file
            await CreateValidatedBackup(deleteExistingBackup);

            // Step 4: Ensure proper file permissions for settings files
            await EnsureFilePermissions();
        }

        /// <summary>
        /// A backup is made only when none exists. Without deleteExistingBackup the backup keeps
        /// the first valid settings rather than following each write. Every error is logged and
        /// swallowed, so a backup problem never fails Write.
        /// </summary>
        private async Task CreateValidatedBackup(bool deleteExistingBackup)
        {
            try
            {
                if (deleteExistingBackup && File.Exists(_backupPath))
                {
                    // EnsureFilePermissions leaves the backup write-restricted, so it is made
                    // writable before the delete.
                    await _filePermissionsService.MakeFileWritable(_backupPath);
                    File.Delete(_backupPath);
                    _logger.LogDebug("Removed existing backup file: {BackupPath}", _backupPath);
                }

                // Check if backup already exists after potential deletion
                if (File.Exists(_backupPath))
                {
                    _logger.LogDebug("Backup file already exists, skipping backup creation: {BackupPath}", _backupPath);
                    return;
                }

                // Validate that the written settings file can be read and deserialized
                var validatedSettings = await TryReadSettingsFile(_repoPath, "newly written settings");
                // The re-read uses the same deserializer as Read, so a file that fails to parse
                // never becomes the backup.
                if (validatedSettings != null)
                {
                    // Settings file is valid, create backup from it
                    File.Copy(_repoPath, _backupPath, overwrite: true);
                    _logger.LogDebug("Successfully created backup from validated settings file");
                }
                else
                {
                    _logger.LogWarning("Newly written settings file failed validation, backup not created");
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to create backup from validated settings file");
            }
        }

        /// <summary>
        /// After the final failed attempt the temp file is removed and the exception rethrown, so
        /// Write stops before the backup and permission steps.
        /// </summary>
        private async Task RenameFileWithRetry(string sourcePath, string destinationPath)
        {
            try
            {
                await _retryPipeline.ExecuteAsync(
                    cancellationToken =>
                    {
                        // With overwrite true an existing main file is replaced; without it, every
                        // write after the first would fail because the destination exists.
                        File.Move(sourcePath, destinationPath, overwrite: true);
                        _logger.LogDebug("Successfully renamed {SourcePath} to {DestinationPath}", sourcePath, destinationPath);
                        return ValueTask.CompletedTask;
                    },
                    _applicationStoppingToken.ApplicationStopping);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to rename file after all retry attempts. Source: {SourcePath}, Destination: {DestinationPath}", sourcePath, destinationPath);
                CleanupFile(sourcePath);
                throw;
            }
        }

        /// <summary>
        /// Its own errors are only logged, so they cannot replace the rename exception that the
        /// caller rethrows.
        /// </summary>
        private void CleanupFile(string sourcePath)
        {
            try
            {
                if (File.Exists(sourcePath))
                {
                    File.Delete(sourcePath);
                    _logger.LogDebug("Cleaned up file: {SourcePath}", sourcePath);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, "Failed to clean up file: {SourcePath}", sourcePath);
            }
        }

        /// <summary>
        /// Only files that exist are touched. A failure is rethrown, so Write fails even though the
        /// new settings are already in place.
        /// </summary>
        public async Task EnsureFilePermissions()
        {
            try
            {
                _logger.LogDebug("Setting SYSTEM-only write permissions for settings files");

                if (File.Exists(_repoPath))
                {
                    await _filePermissionsService.RestrictWriteToSystemUser(_repoPath, false);
                }

                if (File.Exists(_backupPath))
                {
                    await _filePermissionsService.RestrictWriteToSystemUser(_backupPath, false);
                }

                _logger.LogDebug("Successfully updated file permissions for settings files");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to update file permissions for settings files");
                throw;
            }
        }
    }
}
