/*
 * Sets the identity files' DACLs: the wrapped key is readable by SYSTEM and Administrators only;
 * the certificate, the CA bundle and device.json beside the certificate are also readable by
 * Users, because the per-user agent reads device.json. Inheritance is cut on each file. Missing
 * files are skipped and failures are logged, never thrown.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Windows.Platform;

/// <summary>Publishes the machine agent's public identity files for the user agent.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsIdentityFilePermissions : IIdentityFilePermissions
{
    private readonly ILogger<WindowsIdentityFilePermissions> _logger;

    public WindowsIdentityFilePermissions(ILogger<WindowsIdentityFilePermissions> logger)
    {
        _logger = logger;
    }

    public void Reconcile(string certPemPath, string wrappedKeyPath, string caBundlePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(certPemPath));
        Apply(certPemPath, usersRead: true);
        Apply(caBundlePath, usersRead: true);
        if (directory is not null)
        {
            Apply(Path.Combine(directory, "device.json"), usersRead: true);
        }
        Apply(wrappedKeyPath, usersRead: false);
    }

    private void Apply(string path, bool usersRead)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(Rule(WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl));
            security.AddAccessRule(Rule(WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl));
            if (usersRead)
            {
                security.AddAccessRule(Rule(WellKnownSidType.BuiltinUsersSid, FileSystemRights.Read | FileSystemRights.Synchronize));
            }
            new FileInfo(path).SetAccessControl(security);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not set permissions on '{Path}'.", path);
        }
    }

    private static FileSystemAccessRule Rule(WellKnownSidType sid, FileSystemRights rights) =>
        new(new SecurityIdentifier(sid, null), rights, AccessControlType.Allow);
}
