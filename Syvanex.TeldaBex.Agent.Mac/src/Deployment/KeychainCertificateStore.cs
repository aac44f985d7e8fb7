using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Deployment;

/// <summary>
/// Native macOS certificate store: imports, queries and deletes certificates in
/// <c>/Library/Keychains/System.keychain</c> via <c>/usr/bin/security</c>. CA certificates and
/// leaf identities are written to the same keychain file.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed partial class KeychainCertificateStore : ICertificateStore
{
    private const string SystemKeychain = "/Library/Keychains/System.keychain";

    /// <summary>
    /// Fragment of the <c>security</c> tool's error output when the legacy keychain refuses the
    /// CA's key. It is matched as a case-insensitive substring.
    /// </summary>
    private const string LegacyKeychainInvalidKeyMarker = "An invalid key was encountered";

    /// <summary>
    /// Thumbprints of CAs whose legacy-keychain rejection has already been reported at
    /// Information level; repeats are logged at Debug.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reportedLegacyKeychainRejections
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly IProcessRunner _runner;
    private readonly ILogger<KeychainCertificateStore> _logger;

    public KeychainCertificateStore(IProcessRunner runner, ILogger<KeychainCertificateStore> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public bool Contains(string thumbprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);

        HashSet<string> hashes = FindSha1Hashes();
        return hashes.Contains(Normalize(thumbprint));
    }

    public void Install(byte[] pfxBytes, string password, bool exportable)
    {
        ArgumentNullException.ThrowIfNull(pfxBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        string tempPath = WriteTempFile(pfxBytes, ".p12");
        try
        {
            // `security import -k System.keychain` imports the leaf+key. `-x` marks the key
            // non-exportable; `-A` allows any application to access the key.
            List<string> args = ["import", tempPath, "-k", SystemKeychain, "-P", password, "-A", "-f", "pkcs12"];
            if (!exportable)
            {
                args.Add("-x");
            }

            ProcessResult result = _runner.RunAsync("/usr/bin/security", args).GetAwaiter().GetResult();
            if (!result.Success)
            {
                throw new InvalidOperationException($"security import failed (exit {result.ExitCode}): {result.StdErr.Trim()}");
            }
        }
        finally
        {
            TryDelete(tempPath);
        }
    }

    public void Uninstall(string thumbprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);

        string normalized = Normalize(thumbprint);
        if (!FindSha1Hashes().Contains(normalized))
        {
            return;
        }

        // `security delete-certificate -Z <sha1>` removes the certificate with that hash.
        ProcessResult result = _runner.RunAsync(
            "/usr/bin/security", ["delete-certificate", "-Z", normalized, SystemKeychain]).GetAwaiter().GetResult();
        if (!result.Success)
        {
            _logger.LogWarning("security delete-certificate for {Thumbprint} failed (exit {Exit}): {Err}",
                normalized, result.ExitCode, result.StdErr.Trim());
        }
    }

    public bool InstallCaCertificate(X509Certificate2 caCert, bool asRoot)
    {
        ArgumentNullException.ThrowIfNull(caCert);

        bool alreadyTrusted = FindSha1Hashes().Contains(Normalize(caCert.Thumbprint));
        if (!asRoot && alreadyTrusted)
        {
            return false;
        }

        string tempPath = WriteTempFile(caCert.Export(X509ContentType.Cert), ".cer");
        try
        {
            // With asRoot the CA is added as a trusted root; otherwise it is only added to the
            // keychain, without trust settings.
            ProcessResult result = asRoot
                ? _runner.RunAsync("/usr/bin/security",
                    ["add-trusted-cert", "-d", "-r", "trustRoot", "-k", SystemKeychain, tempPath]).GetAwaiter().GetResult()
                : _runner.RunAsync("/usr/bin/security",
                    ["add-certificates", "-k", SystemKeychain, tempPath]).GetAwaiter().GetResult();

            if (!result.Success)
            {
                // A legacy-keychain rejection of the CA's key is non-fatal; any other failure throws.
                if (result.StdErr.Contains(LegacyKeychainInvalidKeyMarker, StringComparison.OrdinalIgnoreCase))
                {
                    // The first rejection of a CA lands at Information and every repeat at Debug.
                    if (_reportedLegacyKeychainRejections.TryAdd(Normalize(caCert.Thumbprint), 0))
                    {
                        _logger.LogInformation(
                            "Did not install CA '{Subject}' (thumbprint={Thumbprint}) into the System keychain: macOS's legacy keychain " +
                            "rejects EC public keys (\"{Marker}\"). This is expected and non-fatal - the agent trusts the server via the " +
                            "pinned Agent Identity CA, not the OS trust store.",
                            caCert.Subject, caCert.Thumbprint, LegacyKeychainInvalidKeyMarker);
                    }
                    else
                    {
                        _logger.LogDebug(
                            "Did not install CA '{Subject}' (thumbprint={Thumbprint}) into the System keychain: macOS's legacy keychain " +
                            "rejects EC public keys (\"{Marker}\"). This is expected and non-fatal - the agent trusts the server via the " +
                            "pinned Agent Identity CA, not the OS trust store.",
                            caCert.Subject, caCert.Thumbprint, LegacyKeychainInvalidKeyMarker);
                    }
                    return false;
                }

                throw new InvalidOperationException(
                    $"security {(asRoot ? "add-trusted-cert" : "add-certificates")} failed " +
                    $"(exit {result.ExitCode}): {result.StdErr.Trim()}");
            }

            return !alreadyTrusted;
        }
        finally
        {
            TryDelete(tempPath);
        }
    }

    private HashSet<string> FindSha1Hashes()
    {
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            ProcessResult result = _runner.RunAsync(
                "/usr/bin/security", ["find-certificate", "-a", "-Z", SystemKeychain]).GetAwaiter().GetResult();

            if (result.Success)
            {
                foreach (Match match in Sha1HashRegex().Matches(result.StdOut))
                {
                    hashes.Add(Normalize(match.Groups[1].Value));
                }
            }
            else if (result.ExitCode != 44) // 44: the keychain holds no certificate
            {
                throw new InvalidOperationException(
                    $"security find-certificate failed (exit {result.ExitCode}): {result.StdErr.Trim()}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate System keychain certificates.");
            throw;
        }

        return hashes;
    }

    private static string WriteTempFile(byte[] bytes, string extension)
    {
        string path = Path.Combine(Path.GetTempPath(), $"teldabex-{Guid.NewGuid():N}{extension}");
        File.WriteAllBytes(path, bytes);
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best effort; the temp file is short-lived and cleaned up immediately.
        }

        return path;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    private static string Normalize(string thumbprint) =>
        thumbprint.Replace(":", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();

    [GeneratedRegex(@"SHA-1 hash:\s*([0-9A-Fa-f]{40})")]
    private static partial Regex Sha1HashRegex();
}
