/*
 * Gives configured accounts read access to the private key file behind a machine-store
 * certificate. GrantRead finds the certificate, and FindPrivateKeyFilePath picks CNG or CSP
 * handling from the key type. The TryResolve helpers then build the expected file path under the
 * common application data folder. GrantRead edits the file's access list in memory, uses
 * HasReadRule to skip accounts that already have read rights, and writes the list back once, only
 * if something changed. A missing certificate or key file only logs a warning, and failures are
 * logged rather than thrown.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Deployment;

namespace Syvanex.TeldaBex.Agent.Windows.Deployment;

/// <summary>
/// Windows implementation of <see cref="IPrivateKeyAclManager"/>.
/// </summary>
/// <remarks>
/// <para>
/// Resolves the on-disk CNG/CSP key file for a certificate in
/// <c>Cert:\LocalMachine\My</c> and grants read access to each configured
/// account. The grant is idempotent — re-applies surface as no-ops so the agent can re-run this on
/// every installed certificate every tick without churning Security event log.
/// </para>
/// <para>
/// The granted mask (<c>Read</c> plus <c>Synchronize</c>) covers everything a consumer needs to
/// enumerate the cert and read the private key (<c>ListDirectory</c>, <c>ReadExtendedAttributes</c>,
/// <c>ReadAttributes</c>, <c>ReadPermissions</c>, <c>Synchronize</c>) without granting modify or
/// delete.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrivateKeyAclManager : IPrivateKeyAclManager
{
    private readonly ILogger<WindowsPrivateKeyAclManager> _logger;

    /// <summary>Initialises a new <see cref="WindowsPrivateKeyAclManager"/> instance.</summary>
    /// <param name="logger">Diagnostic logger.</param>
    public WindowsPrivateKeyAclManager(ILogger<WindowsPrivateKeyAclManager> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public void GrantRead(string thumbprint, IReadOnlyList<string> accounts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
        ArgumentNullException.ThrowIfNull(accounts);
        // An empty list returns before the store is opened.
        if (accounts.Count == 0)
        {
            return;
        }

        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2Collection matches = store.Certificates.Find(
            X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (matches.Count == 0)
        {
            _logger.LogWarning(
                "Cannot grant ACL: certificate {Thumbprint} not found in LocalMachine\\My.",
                thumbprint);
            return;
        }

        using X509Certificate2 cert = matches[0];
        // Only the first match is used.
        string? keyFilePath = FindPrivateKeyFilePath(cert);
        // Null covers key types the resolver does not handle, such as DSA, as well as keys whose
        // file is not in the machine folders.
        if (keyFilePath is null || !File.Exists(keyFilePath))
        {
            _logger.LogWarning(
                "Cannot grant ACL: private key file not found for certificate {Thumbprint}. " +
                "The cert may have been imported with an ephemeral key set or via a non-default KSP.",
                thumbprint);
            return;
        }

        var info = new FileInfo(keyFilePath);
        // Only the Access section is read, so writing it back changes only the DACL and leaves
        // owner and audit settings alone.
        FileSecurity security = info.GetAccessControl(AccessControlSections.Access);
        var changed = false;

        foreach (var account in accounts)
        {
            // Blank entries are skipped without logging.
            if (string.IsNullOrWhiteSpace(account))
            {
                continue;
            }

            // Any failure here, such as a name that cannot be mapped to an account, is logged for
            // that account alone, and the loop moves on to the rest.
            try
            {
                NTAccount ntAccount = new(account.Trim());
                // Skipping accounts that already have a rule keeps repeat runs from adding
                // duplicate rules.
                if (HasReadRule(security, ntAccount))
                {
                    _logger.LogDebug(
                        "Read access on {Path} already granted to {Account}; skipping.",
                        keyFilePath, account);
                    continue;
                }

                var rule = new FileSystemAccessRule(
                    ntAccount,
                    FileSystemRights.Read | FileSystemRights.Synchronize,
                    AccessControlType.Allow);
                security.AddAccessRule(rule);
                changed = true;
                _logger.LogInformation(
                    "Granted read access on private key file for cert {Thumbprint} to {Account}.",
                    thumbprint, account);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to grant read access on private key for cert {Thumbprint} to {Account}.",
                    thumbprint, account);
            }
        }

        // No write happens when every account was skipped. For example, a second run with the same
        // two accounts finds both rules and leaves the file untouched.
        if (changed)
        {
            try
            {
                // All new rules are saved in one call, so if this fails none of that run's grants
                // are kept.
                info.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to persist ACL changes on {Path} for cert {Thumbprint}; will retry next tick.",
                    keyFilePath, thumbprint);
            }
        }
    }

    /// <summary>
    /// Resolves the on-disk path of the private key file that backs <paramref name="cert"/>.
    /// CNG keys are looked up under <c>%ProgramData%\Microsoft\Crypto\Keys\</c> (machine-owned).
    /// CSP keys are looked up under <c>%ProgramData%\Microsoft\Crypto\RSA\MachineKeys\</c>.
    /// </summary>
    private static string? FindPrivateKeyFilePath(X509Certificate2 cert)
    {
        // RSA cert with CNG-backed key (modern path).
        using (RSA? rsa = cert.GetRSAPrivateKey())
        {
            // CNG keys are found by the key's unique name, which is also the file name.
            if (rsa is RSACng cng)
            {
                return TryResolveCngKeyFile(cng.Key.UniqueName);
            }
            if (rsa is RSACryptoServiceProvider csp)
            {
                // CSP keys use the unique container name, which already includes the suffix the
                // file name needs.
                return TryResolveCspKeyFile(csp.CspKeyContainerInfo.UniqueKeyContainerName);
            }
        }

        // ECDSA cert with CNG-backed key.
        using (ECDsa? ecc = cert.GetECDsaPrivateKey())
        {
            // For ECDSA only CNG keys are handled; any other ECDSA key falls through to null.
            if (ecc is ECDsaCng ecdsaCng)
            {
                return TryResolveCngKeyFile(ecdsaCng.Key.UniqueName);
            }
        }

        return null;
    }

    /// <summary>
    /// CNG keys are stored as files under the Crypto\Keys folder. When imported with
    /// <c>MachineKeySet</c>, they live under <c>%ProgramData%\Microsoft\Crypto\Keys\</c>. There is
    /// no managed API to enumerate which CNG provider holds the container, so we probe the well-known
    /// machine-key folder; if not found, return null.
    /// </summary>
    private static string? TryResolveCngKeyFile(string? uniqueName)
    {
        // A blank name cannot form a path, so null is returned.
        if (string.IsNullOrWhiteSpace(uniqueName))
        {
            return null;
        }

        var machineKeyFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Crypto", "Keys", uniqueName);
        // Only the machine folder is probed, so keys stored in a user profile always resolve to
        // null.
        if (File.Exists(machineKeyFile))
        {
            return machineKeyFile;
        }

        return null;
    }

    /// <summary>
    /// Legacy CAPI keys are stored under
    /// <c>%ProgramData%\Microsoft\Crypto\RSA\MachineKeys\&lt;container&gt;.&lt;random-hex&gt;</c>.
    /// The exact random suffix is unpredictable, but <see cref="CspKeyContainerInfo"/> gives us the
    /// full unique container name including the suffix, which is what we need.
    /// </summary>
    private static string? TryResolveCspKeyFile(string? uniqueName)
    {
        if (string.IsNullOrWhiteSpace(uniqueName))
        {
            return null;
        }

        var machineKeyFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Crypto", "RSA", "MachineKeys", uniqueName);
        return File.Exists(machineKeyFile) ? machineKeyFile : null;
    }

    private static bool HasReadRule(FileSecurity security, NTAccount identity)
    {
        // The rules are returned with SID identities so they can be compared with the SID of the
        // requested account.
        IdentityReference identitySid = identity.Translate(typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
                     includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
        {
            // Deny rules are ignored, so an account with a deny entry can still count as granted.
            if (rule.AccessControlType != AccessControlType.Allow)
            {
                continue;
            }
            // Only a rule naming this exact account counts; read access that comes only from a
            // group rule is not seen here.
            if (!rule.IdentityReference.Equals(identitySid))
            {
                continue;
            }
            // Every Read bit must be present. FullControl contains Read and counts, while a rule
            // with only ReadData does not.
            if ((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
            {
                return true;
            }
        }
        return false;
    }
}
