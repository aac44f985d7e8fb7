/*
 * Gives the agent a client certificate for mutual TLS, running once each time the host starts.
 * ExecuteAsync first compares the recorded hardware UUID with the live one and, on a mismatch,
 * wipes the device record and identity files. It then either loads an existing cert and protected
 * key, or resolves the enrolment token, builds a key and CSR, calls the server up to five times,
 * and writes the cert, protected key, CA bundle and device record before loading them. Loading
 * hands the client certificate to the shared provider and installs the CA bundle into the
 * certificate store. The token scrubber runs only after a load succeeds, so a failed run keeps the
 * token for the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Does all its work in one pass of ExecuteAsync and then returns; no failure path retries until
/// the host restarts.
/// </summary>
public sealed class BootstrapWorker : BackgroundService
{
    /// <summary>
    /// Caps the bootstrap loop; with the 2^attempt backoff the waits after failed attempts are 2,
    /// 4, 8, 16 and 32 seconds.
    /// </summary>
    private const int MaxRetries = 5;
    /// <summary>
    /// Appended to the site id bytes before hashing to derive the token decryption key in
    /// DecryptEnrolmentToken; changing it changes the key, so existing encrypted tokens would no
    /// longer decrypt.
    /// </summary>
    private const string TokenKeySuffix = "teldabex-agent-config-v1";
    private readonly ITeldaBexClient _client;
    private readonly IHardwareInfoProvider _hardware;
    private readonly IDeviceIdStore _deviceStore;
    private readonly IKeyGenerator _keyGen;
    private readonly IKeyProtector _protector;
    private readonly MtlsCertificateProvider _certProvider;
    private readonly ICertificateStore _certStore;
    private readonly IClientCertificateFactory _certFactory;
    private readonly IIdentityFilePermissions _filePermissions;
    private readonly IEnrolmentTokenScrubber _tokenScrubber;
    private readonly ServerOptions _apiOptions;
    private readonly EnrollmentOptions _enrollOptions;
    private readonly DeploymentOptions _deployOptions;
    private readonly ILogger<BootstrapWorker> _logger;

    /// <summary>
    /// The three option sections are read once here, so option changes made after construction are
    /// not seen by this worker.
    /// </summary>
    public BootstrapWorker(
        ITeldaBexClient client,
        IHardwareInfoProvider hardware,
        IDeviceIdStore deviceStore,
        IKeyGenerator keyGen,
        IKeyProtector protector,
        MtlsCertificateProvider certProvider,
        ICertificateStore certStore,
        IClientCertificateFactory certFactory,
        IIdentityFilePermissions filePermissions,
        IEnrolmentTokenScrubber tokenScrubber,
        IOptions<AgentOptions> options,
        ILogger<BootstrapWorker> logger)
    {
        _client = client;
        _hardware = hardware;
        _deviceStore = deviceStore;
        _keyGen = keyGen;
        _protector = protector;
        _certProvider = certProvider;
        _certStore = certStore;
        _certFactory = certFactory;
        _filePermissions = filePermissions;
        _tokenScrubber = tokenScrubber;
        _apiOptions = options.Value.Server;
        _enrollOptions = options.Value.Enrollment;
        _deployOptions = options.Value.Deployment;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Both paths go through the same resolver used for every other artifact, so the existence
        // check, the clone wipe and the writes all agree on locations.
        var certPath = WorkerArtifacts.ResolvePath(_apiOptions.MtlsCertPath);
        var keyPath = WorkerArtifacts.ResolvePath(_apiOptions.MtlsKeyPath);

        // Clone / migration self-heal: if the hardware UUID no longer matches the one we
        // enrolled with, this host is not the host we enrolled as (e.g. a VM / disk clone).
        // Clear the local identity so the bootstrap below re-enrols as a *new* device instead
        // of authenticating with a copied cert. This requires the configured enrolment token
        // to still be valid.
        await HealIfClonedAsync(certPath, keyPath, ct);

        // Both files must exist to skip enrolment; if only one is present the worker re-enrols and
        // overwrites it.
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            _logger.LogInformation("mTLS client cert already exists at '{CertPath}'; loading for use.", certPath);
            try
            {
                await LoadExistingCertAsync(certPath, keyPath, ct);
                _logger.LogInformation("mTLS client cert loaded successfully.");
                // Enrolled device — drop the one-time token from memory so a process dump can't
                // lift it.
                _tokenScrubber.Scrub();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to load existing mTLS cert from '{CertPath}'. Delete the file to trigger re-bootstrap on next startup.",
                    certPath);
            }
            // Runs whether or not the load succeeded, so the file permissions are reapplied even
            // when the cert cannot be used.
            _filePermissions.Reconcile(certPath, keyPath, WorkerArtifacts.ResolvePath(_apiOptions.AgentIdentityCaCertPath));
            return;
        }

        _logger.LogInformation("No mTLS client cert found; starting bootstrap (fqdn={Fqdn}).", _hardware.Fqdn);

        string tokenPlain;
        try
        {
            // A non-blank SiteId means the token is an encrypted blob; otherwise the token is used
            // as plain text, and a null token becomes empty and fails the check below.
            tokenPlain = !string.IsNullOrWhiteSpace(_apiOptions.SiteId)
                    ? DecryptEnrolmentToken(_apiOptions.EnrolmentToken, _apiOptions.SiteId)
                    : (_apiOptions.EnrolmentToken ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(tokenPlain))
            {
                throw new InvalidOperationException("TeldaBex:Server:EnrolmentToken is empty. The agent removes it once enrolled, so re-enrolling needs a freshly downloaded agent config (reinstall or repair with it).");
            }
        }
        catch (Exception ex)
        {
            // Any resolution error, including a bad GUID, a malformed base64url string or a failed
            // GCM tag check, ends the worker here without enrolling.
            _logger.LogCritical(ex,
                "Failed to resolve enrolment token. For an XML config, re-download it from Settings → Agents and reinstall; for manual setup, check the token value.");
            return;
        }

        _logger.LogInformation("Generating RSA-{KeySize} keypair for mTLS client cert (CN={Fqdn}).",
            _enrollOptions.KeySize, _hardware.Fqdn);
        var subjectDn = $"CN={_hardware.Fqdn}";
        var sans = new List<SanEntry> { new(SanKind.DnsName, _hardware.Fqdn) };
        // The private key exists only in memory until it is protected and written after a
        // successful enrolment; if enrolment fails, it is discarded with this run.
        var keyAndCsr = _keyGen.GenerateRsaWithCsr(_enrollOptions.KeySize, subjectDn, sans);

        // HardwareUuid sent here is the same value stored with the device id later, which is what
        // HealIfClonedAsync compares on the next start.
        var bootstrapRequest = new BootstrapRequest
        {
            CsrPem = keyAndCsr.CsrPem,
            Fqdn = _hardware.Fqdn,
            HardwareUuid = _hardware.HardwareUuid,
            Platform = _hardware.Platform,
            OsVersion = _hardware.OsVersion,
            IsServerOs = _hardware.IsServerOs,
            Domain = _hardware.Domain
        };

        BootstrapResult? result = null;

        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            // Cancellation before an attempt propagates as an exception, whereas cancellation
            // during the delay below returns quietly.
            ct.ThrowIfCancellationRequested();

            result = await _client.BootstrapAsync(bootstrapRequest, tokenPlain, ct);

            // A rejected token is final: retrying with the same token cannot succeed, so the loop
            // stops at once.
            if (result.Outcome == BootstrapOutcome.TokenInvalid)
            {
                _logger.LogCritical(
                    "Bootstrap rejected: enrolment token is invalid or expired. Re-download the agent XML config from Settings → Agents and reinstall.");
                return;
            }

            if (result.Outcome == BootstrapOutcome.Issued)
            {
                break;
            }

            // Any outcome other than Issued or TokenInvalid counts as transient; for example, a
            // failed attempt 3 waits 2^3 = 8 seconds.
            var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
            _logger.LogWarning("Bootstrap attempt {Attempt}/{Max} failed (transient); retrying in {Delay}s.",
                attempt, MaxRetries, delay.TotalSeconds);

            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { return; }
        }

        if (result is null || result.Outcome != BootstrapOutcome.Issued)
        {
            _logger.LogError("Bootstrap failed after {Max} attempts; agent will appear offline until next restart.",
                MaxRetries);
            return;
        }

        try
        {
            // The certificate PEM is stored as plain text, unlike the key below.
            Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);
            await File.WriteAllTextAsync(certPath, result.CertificatePem, ct);
            _logger.LogInformation("mTLS cert written to '{CertPath}'.", certPath);

            // The private key PEM is passed through the key protector before it touches disk;
            // LoadExistingCertAsync reverses this with Unprotect.
            var protectedKeyBytes = _protector.Protect(Encoding.UTF8.GetBytes(keyAndCsr.PrivateKeyPem));
            Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
            await File.WriteAllBytesAsync(keyPath, protectedKeyBytes, ct);
            _logger.LogInformation("mTLS key written (DPAPI-encrypted) to '{KeyPath}'.", keyPath);

            // Prefers the full bundle and falls back to the single CA cert, so either server
            // response shape produces a trust file.
            var caPem = !string.IsNullOrWhiteSpace(result.AgentIdentityCaBundlePem)
                ? result.AgentIdentityCaBundlePem
                : result.AgentIdentityCaPem;

            if (!string.IsNullOrWhiteSpace(caPem))
            {
                var caPath = WorkerArtifacts.ResolvePath(_apiOptions.AgentIdentityCaCertPath);
                Directory.CreateDirectory(Path.GetDirectoryName(caPath)!);
                await File.WriteAllTextAsync(caPath, caPem, ct);
                _logger.LogInformation("Agent Identity CA trust bundle written to '{CaPath}'.", caPath);
            }
            else
            {
                _logger.LogWarning("Server did not return an Agent Identity CA cert in the bootstrap response; " +
                                   "mTLS chain validation will be unavailable until next bootstrap.");
            }

            // The device record is written only when the server returned an id, and it pairs that
            // id with the live hardware UUID.
            if (result.DeviceId is Guid deviceId)
            {
                await _deviceStore.WriteAsync(deviceId, _hardware.HardwareUuid, ct);
            }

            var caFilePath = WorkerArtifacts.ResolvePath(_apiOptions.AgentIdentityCaCertPath);
            _filePermissions.Reconcile(certPath, keyPath, caFilePath);
        }
        catch (Exception ex)
        {
            // Any write failure ends the worker without loading, so nothing is handed to the
            // certificate provider on this run.
            _logger.LogError(ex, "Failed to persist mTLS cert/key to disk after bootstrap.");
            return;
        }

        try
        {
            // Reloads from disk rather than using the in-memory key, which exercises the same
            // unprotect, materialise and CA-trust path used on later starts.
            await LoadExistingCertAsync(certPath, keyPath, ct);
            _logger.LogInformation(
                "Bootstrap complete. Agent mTLS cert ready (serial={Serial}, notAfter={NotAfter:o}).",
                result.SerialNumber, result.NotAfter);
            // Runs only after the cert is loaded, so a failed load keeps the token available for a
            // re-enrolment.
            _tokenScrubber.Scrub();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Bootstrap succeeded but failed to load cert into provider. Subsequent requests may fail until a restart.");
        }
    }

    /// <summary>
    /// Delegates to AgentCaTrust.InstallBundle with the injected certificate store; it is called on
    /// each load with the contents of the CA file.
    /// </summary>
    internal void EnsureAgentIdentityCaTrusted(string caPemBundle)
        => AgentCaTrust.InstallBundle(_certStore, caPemBundle, _logger);

    private async Task HealIfClonedAsync(string certPath, string keyPath, CancellationToken ct)
    {
        var recordedUuid = await _deviceStore.ReadHardwareUuidAsync(ct);
        var liveUuid = _hardware.HardwareUuid;
        // A missing record (never enrolled, or already cleared) or an unknown live UUID skips the
        // check entirely.
        if (string.IsNullOrWhiteSpace(recordedUuid) || string.IsNullOrWhiteSpace(liveUuid))
        {
            return;
        }

        // The comparison ignores case, so the same UUID reported in different letter case is not
        // treated as a clone.
        if (string.Equals(recordedUuid, liveUuid, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _logger.LogWarning(
            "Hardware UUID changed since enrolment (recorded {Recorded}, current {Live}). This host looks like a clone or was migrated; clearing the local agent identity so it re-enrols as a new device. (Requires the configured enrolment token to still be valid.)",
            recordedUuid, liveUuid);

        // The device record is cleared before the files, so a later failure while deleting files
        // still leaves no recorded UUID to compare on the next start.
        await _deviceStore.ClearAsync(ct);

        // Covers the client identity files and the enrollment and deployment state files; the
        // chain file name is derived from CertFilePath by appending .chain.pem.
        var identityFiles = new[]
        {
            certPath,
            keyPath,
            WorkerArtifacts.ResolvePath(_apiOptions.AgentIdentityCaCertPath),
            WorkerArtifacts.ResolvePath(_enrollOptions.StateFilePath),
            WorkerArtifacts.ResolvePath(_enrollOptions.CertFilePath),
            WorkerArtifacts.ResolvePath(_enrollOptions.KeyFilePath),
            WorkerArtifacts.ResolvePath(_enrollOptions.CertFilePath) + ".chain.pem",
            WorkerArtifacts.ResolvePath(_deployOptions.StateFilePath)
        };

        // Each delete is attempted separately; a failure is logged and the remaining files are
        // still tried.
        foreach (var path in identityFiles)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Clone self-heal: could not delete '{Path}'.", path);
            }
        }
    }

    private async Task LoadExistingCertAsync(string certPath, string keyPath, CancellationToken ct)
    {
        var certPem = await File.ReadAllTextAsync(certPath, ct);
        var protectedKeyBytes = await File.ReadAllBytesAsync(keyPath, ct);
        // Unprotect must accept what Protect produced during bootstrap; a key protected under
        // another context fails here, and ExecuteAsync logs that as a load failure.
        var keyPem = Encoding.UTF8.GetString(_protector.Unprotect(protectedKeyBytes));

        var clientCert = _certFactory.Materialize(certPem, keyPem);
        // The certificate provider receives the client certificate before the CA check runs, so a
        // missing CA file still leaves the certificate in use.
        _certProvider.SetCertificate(clientCert);

        // On every worker start, make sure the Agent Identity CA the server signed with is
        // trusted. Without this, BouncyCastle's mTLS path throws 0x80090325 ("A certificate
        // chain could not be built to a trusted root authority") even though the bootstrap
        // response included the same CA cert (which we already persisted).
        var caPath = WorkerArtifacts.ResolvePath(_apiOptions.AgentIdentityCaCertPath);
        if (File.Exists(caPath))
        {
            // The whole file is passed as one PEM string, so a bundle with several CA certs is
            // installed in one call.
            EnsureAgentIdentityCaTrusted(File.ReadAllText(caPath));
        }
        else
        {
            _logger.LogWarning(
                "Agent Identity CA cert not found at '{Path}'; cannot pre-trust it. " +
                "mTLS connections may fail with 0x80090325.", caPath);
        }
    }

    /// <summary>
    /// Decrypts an enrolment token blob:
    ///   blob = base64url( [12-byte nonce][16-byte tag][ciphertext] )
    ///   key  = SHA256( siteId.ToByteArray() + utf8("teldabex-agent-config-v1") )
    ///   algo = AES-256-GCM, no associated data
    /// Returns UTF-8 decoded plaintext.
    /// </summary>
    private static string DecryptEnrolmentToken(string encryptedBase64Url, string siteIdStr)
    {
        if (string.IsNullOrWhiteSpace(encryptedBase64Url))
        {
            throw new InvalidOperationException("TeldaBex:Server:EnrolmentToken is empty (the agent removes it once enrolled). Re-download the agent XML config and reinstall or repair with it.");
        }

        if (!Guid.TryParse(siteIdStr, out var siteId))
        {
            throw new InvalidOperationException(
                $"TeldaBex:Server:SiteId '{siteIdStr}' is not a valid GUID.");
        }

        // Guid.ToByteArray gives 16 bytes in .NET's mixed-endian layout, and the suffix gives 23
        // UTF-8 bytes, so SHA-256 hashes 39 bytes into a 32-byte AES-256 key.
        var siteIdBytes  = siteId.ToByteArray();
        var suffixBytes  = Encoding.UTF8.GetBytes(TokenKeySuffix);
        var combined     = new byte[siteIdBytes.Length + suffixBytes.Length];
        siteIdBytes.CopyTo(combined, 0);
        suffixBytes.CopyTo(combined, siteIdBytes.Length);
        var key = SHA256.HashData(combined);

        // Decode base64url
        var rawBlob = Base64UrlDecode(encryptedBase64Url);

        const int nonceLen = 12;
        const int tagLen   = 16;
        // A blob of exactly 28 bytes passes this check with empty ciphertext, decrypts to an empty
        // string, and is then rejected by the blank-token check in ExecuteAsync.
        if (rawBlob.Length < nonceLen + tagLen)
        {
            throw new InvalidOperationException("Enrolment token blob is too short to be valid.");
        }

        // Splits the blob as bytes 0–11 nonce, 12–27 tag and 28 onward ciphertext; for a 60-byte
        // blob the ciphertext and plaintext are 32 bytes.
        var nonce      = rawBlob[..nonceLen];
        var tag        = rawBlob[nonceLen..(nonceLen + tagLen)];
        var cipherText = rawBlob[(nonceLen + tagLen)..];
        var plainBytes = new byte[cipherText.Length];

        using var gcm = new AesGcm(key, tagLen);
        // Throws a CryptographicException if the tag does not match, for example when the wrong
        // SiteId produces a different key.
        gcm.Decrypt(nonce, cipherText, tag, plainBytes);

        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Decodes a base64url string (URL-safe, no padding) back to raw bytes.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        // base64url → base64 standard
        var base64 = input
            .Replace('-', '+')
            .Replace('_', '/');

        // Restore padding
        switch (base64.Length % 4)
        {
            // A base64url string of 22 characters has remainder 2 and gets two pad characters to
            // reach 24; remainder 1 gets none, and Convert.FromBase64String then throws a
            // FormatException.
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
        }

        return Convert.FromBase64String(base64);
    }
}
