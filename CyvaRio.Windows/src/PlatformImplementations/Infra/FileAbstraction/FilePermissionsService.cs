/*
 * Handles file permissions on Windows: it clears the read-only attribute, and it locks a file's
 * ACL down to LocalSystem with full control and Administrators with read, execute and delete. Both
 * methods run synchronously, return an already completed task, and log failures instead of
 * throwing. EnsureExecutable does no work and reports true.
 */
using CyvaRio.Infra.FileAbstraction;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CyvaRio.Windows.PlatformImplementations.Infra.FileAbstraction
{
    [SupportedOSPlatform("Windows")]
    public class FilePermissionsService : IFilePermissionsService
    {
        private readonly ILogger<FilePermissionsService> _logger;

        public FilePermissionsService(ILogger<FilePermissionsService> logger)
        {
            _logger = logger;
        }

        public Task MakeFileWritable(string filePath)
        {
            try
            {
                // A missing file is treated as nothing to do rather than as an error.
                if (!File.Exists(filePath))
                {
                    _logger.LogDebug("File does not exist, skipping read-only attribute removal: {FilePath}", filePath);
                    return Task.CompletedTask;
                }

                var fileInfo = new FileInfo(filePath);

                if (fileInfo.IsReadOnly)
                {
                    fileInfo.IsReadOnly = false;
                    _logger.LogDebug("Successfully removed read-only attribute from {FilePath}", filePath);
                }
                else
                {
                    _logger.LogDebug("File is not read-only, no action needed: {FilePath}", filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove read-only attribute from {FilePath}", filePath);
            }

            return Task.CompletedTask;
        }

        public Task<bool> EnsureExecutable(string filePath)
        {
            return Task.FromResult(true);
        }

        public Task RestrictWriteToSystemUser(string filePath, bool setReadOnly = false)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    _logger.LogDebug("File does not exist, skipping permission update: {FilePath}", filePath);
                    return Task.CompletedTask;
                }

                var fileInfo = new FileInfo(filePath);
                var fileSecurity = fileInfo.GetAccessControl();

                // Protection with preserveInheritance false drops inherited rules from this
                // in-memory descriptor, so only explicit rules are left for the filter below.
                fileSecurity.SetAccessRuleProtection(true, preserveInheritance: false);

                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                var existingRules = fileSecurity.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier));
                // Each rule for an identity other than LocalSystem or Administrators is removed;
                // IdentityReference's != compares SID values, not object references.
                foreach (FileSystemAccessRule rule in existingRules)
                {
                    if (rule.IdentityReference != systemSid && rule.IdentityReference != administratorsSid)
                    {
                        fileSecurity.RemoveAccessRuleAll(rule);
                        _logger.LogDebug("Removed access rule for {Identity} from {FilePath}",
                            rule.IdentityReference.Value, filePath);
                    }
                }

                var systemRule = new FileSystemAccessRule(
                    systemSid,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow);
                // SetAccessRule replaces any existing allow rules for the same SID, so LocalSystem
                // ends up with exactly full control.
                fileSecurity.SetAccessRule(systemRule);

                var adminRule = new FileSystemAccessRule(
                    administratorsSid,
                    FileSystemRights.Read | FileSystemRights.ExecuteFile | FileSystemRights.ReadAndExecute | FileSystemRights.Delete,
                    AccessControlType.Allow);
                // Administrators get read, execute and delete but no write rights, and this
                // replaces any broader allow rule they had.
                fileSecurity.SetAccessRule(adminRule);

                // Nothing reaches the file until this call, so an exception before it leaves the
                // existing ACL unchanged.
                fileInfo.SetAccessControl(fileSecurity);

                if (setReadOnly)
                {
                    // This runs after the ACL is saved, so if setting the attribute fails, the
                    // restricted permissions are already in place and only the error is logged.
                    fileInfo.IsReadOnly = true;
                }

                _logger.LogInformation("Set restricted file permissions for {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set restricted file permissions for {FilePath}", filePath);
            }

            return Task.CompletedTask;
        }
    }
}
