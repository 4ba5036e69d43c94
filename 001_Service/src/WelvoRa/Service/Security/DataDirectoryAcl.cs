using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace WelvoRa.Service.Security;

/// <summary>
/// Lets the built-in Users group modify the kiosk data folder, where the UI, running as the
/// signed-in user, writes history.db, logs and transcripts.
/// </summary>
public static class DataDirectoryAcl
{
    private const string DataDirectory = @"C:\ProgramData\WelvoRa";

    /// <summary>
    /// Creates the folder and grants Users inherited modify rights unless they already have
    /// them. Failures are logged as warnings; start-up goes on.
    /// </summary>
    public static void EnsureUsersCanWrite(ILogger logger)
    {
        try
        {
            var directory = Directory.CreateDirectory(DataDirectory);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            const InheritanceFlags inherited = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var security = directory.GetAccessControl();

            var alreadyGranted = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Any(rule => rule.IdentityReference == users
                    && rule.AccessControlType == AccessControlType.Allow
                    && (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify
                    && (rule.InheritanceFlags & inherited) == inherited);
            if (alreadyGranted)
            {
                logger.Information("Users already have modify rights on {Directory}", DataDirectory);
                return;
            }

            security.AddAccessRule(new FileSystemAccessRule(
                users, FileSystemRights.Modify, inherited, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
            logger.Information("Granted Users modify rights on {Directory}", DataDirectory);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Could not grant Users write access to {Directory}; the UI may fail to write history and logs", DataDirectory);
        }
    }
}
