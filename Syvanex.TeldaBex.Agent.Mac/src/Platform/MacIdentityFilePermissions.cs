/*
 * Sets permissions on the identity files. The certificate directory becomes traversable; the
 * certificate, the CA bundle and device.json become world-readable; a legacy shared copy of the
 * wrapped key is deleted; and the wrapped key is narrowed to owner-only if group or others can
 * read it. Every step is best-effort: missing files are skipped and failures are logged rather
 * than thrown, so one failing path does not stop the others.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Platform;

/// <summary>
/// Publishes the machine agent's public identity files for the macOS user agent's relay.
/// </summary>
/// <remarks>
/// <para>The certificate directory is set to <c>0755</c>. The client certificate, the CA bundle
/// and <c>device.json</c> beside the certificate are set to <c>0644</c>. The wrapped key is set
/// back to <c>0600</c> if it is readable by group or others.</para>
/// <para>The user agent reaches the server over this daemon's relay and never holds a private key.
/// The legacy <c>*.shared.pem</c> copy of the wrapped key is therefore removed outright.</para>
/// </remarks>
[SupportedOSPlatform("macos")]
public sealed class MacIdentityFilePermissions : IIdentityFilePermissions
{
    /// <summary>Suffix of the legacy world-readable shared copy of the wrapped RSA key (retired).</summary>
    public const string LegacySharedKeySuffix = ".shared.pem";

    /// <summary>Root-only access (<c>0600</c>).</summary>
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Owner read/write, group and other read — the published identity-file mode.</summary>
    private const UnixFileMode WorldReadable =
        UnixFileMode.UserRead | UnixFileMode.UserWrite |
        UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    /// <summary>The publishing directory additionally carries the execute bits (<c>0755</c>).</summary>
    private const UnixFileMode WorldTraversable =
        WorldReadable |
        UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    private readonly ILogger<MacIdentityFilePermissions> _logger;

    public MacIdentityFilePermissions(ILogger<MacIdentityFilePermissions> logger)
    {
        _logger = logger;
    }

    public void Reconcile(string certPemPath, string wrappedKeyPath, string caBundlePath)
    {
        // Failures are logged individually below; a broader catch keeps this best-effort
        // if path normalisation throws unexpectedly.
        try
        {
            // Resolving the full path first gives an absolute directory even when certPemPath is
            // relative.
            var directory = Path.GetDirectoryName(Path.GetFullPath(certPemPath));
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                // Execute bits on the directory let other users reach the readable files inside
                // it.
                TrySetMode(directory, WorldTraversable, isDirectory: true);
                // device.json beside the certificate is published for the user agent as well.
                MakeReadable(Path.Combine(directory, "device.json"));
            }

            // MakeReadable skips files that do not exist, so a missing CA bundle is not an error.
            MakeReadable(certPemPath);
            MakeReadable(caBundlePath);

            // The legacy copy sits beside the key with a suffix, for example "/etc/x/key.pem"
            // becomes "/etc/x/key.pem.shared.pem".
            RemoveLegacySharedKey(wrappedKeyPath);
            TightenWrappedKey(wrappedKeyPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to publish the machine agent's public identity files for the macOS user agent.");
        }
    }

    /// <summary>
    /// Deletes <c>&lt;wrappedKeyPath&gt;.shared.pem</c> if an earlier agent build created it.
    /// </summary>
    private void RemoveLegacySharedKey(string wrappedKeyPath)
    {
        var sharedCopyPath = wrappedKeyPath + LegacySharedKeySuffix;
        try
        {
            if (!File.Exists(sharedCopyPath))
            {
                return;
            }

            // Deletion runs only after the existence check, so a missing copy produces no log
            // line.
            File.Delete(sharedCopyPath);
            _logger.LogInformation(
                "Removed the legacy world-readable mTLS key copy at '{Path}'. The user agent now reaches the server through this daemon's relay and needs no private key of its own.",
                sharedCopyPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not remove the legacy shared mTLS key at '{Path}'. It is no longer used, but it is a readable copy of this device's private key and should be deleted manually.",
                sharedCopyPath);
        }
    }

    /// <summary>
    /// Restores the wrapped key to root-only (<c>0600</c>). Only acts when the file is currently
    /// group- or world-readable.
    /// </summary>
    private void TightenWrappedKey(string wrappedKeyPath)
    {
        if (!File.Exists(wrappedKeyPath))
        {
            return;
        }

        try
        {
            var current = File.GetUnixFileMode(wrappedKeyPath);
            // For example, mode 0640 has GroupRead and is set to 0600, while 0700 has neither read
            // bit and is left as it is.
            if ((current & (UnixFileMode.GroupRead | UnixFileMode.OtherRead)) == 0)
            {
                return;
            }

            TrySetMode(wrappedKeyPath, OwnerOnly, isDirectory: false);
            _logger.LogInformation(
                "Restricted the wrapped mTLS key '{Path}' to root-only (0600); nothing else needs to read it.",
                wrappedKeyPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not tighten permissions on '{Path}'.", wrappedKeyPath);
        }
    }

    /// <summary>Sets a published identity file to <c>0644</c> if it exists.</summary>
    private void MakeReadable(string path)
    {
        // File.Exists is false for a directory, so a directory at this path is left alone.
        if (!File.Exists(path))
        {
            return;
        }

        TrySetMode(path, WorldReadable, isDirectory: false);
    }

    private void TrySetMode(string path, UnixFileMode mode, bool isDirectory)
    {
        try
        {
            File.SetUnixFileMode(path, mode);
        }
        catch (Exception ex) // e.g. not root, or the path vanished mid-reconcile
        {
            // Failures are logged only at debug level, so Reconcile carries on with the remaining
            // paths.
            _logger.LogDebug(ex, "Could not set permissions on {Kind} '{Path}'.",
                isDirectory ? "directory" : "file", path);
        }
    }
}
