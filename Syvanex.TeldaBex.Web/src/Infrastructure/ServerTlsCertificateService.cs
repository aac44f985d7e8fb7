/*
 * Manages the HTTPS listener's own certificate through provisioning, storage and replacement.
 * Every install path (startup migration from the Windows store, startup minting of a self-signed
 * certificate, an operator's PFX via ApplyPfxAsync, and regeneration) normalises the PFX and ends
 * in SaveAndSwapAsync. That method encrypts the PFX, saves the server settings and loads it into
 * the shared ServerCertificateHolder. Checks on the live certificate read the holder rather than
 * the database, so they see nothing until InitializeAsync or an apply has run.
 */
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Owns the TeldaBex SERVER's own TLS certificate — the one on its HTTPS listener.
/// The PFX is stored encrypted with data protection in the server settings; only metadata is returned for display.
/// Load + swap live on the ServerCertificateHolder singleton, mutated here.
/// At startup (<see cref="InitializeAsync"/>) a missing stored cert is migrated from the Windows store
/// when one is referenced there, otherwise a self-signed one for the configured server name is minted —
/// so a plain install comes up with a usable HTTPS endpoint.
/// </summary>
public sealed class ServerTlsCertificateService : IServerTlsCertificateService
{
    /// <summary>Data-protection purpose for the encrypted server PFX — keep stable, changing it orphans the stored blob.</summary>
    internal const string ProtectorPurpose = "Syvanex.TeldaBex.ServerTls.v1";

    private readonly ISystemSettingsRepository _settings;
    private readonly IDataProtector _protector;
    private readonly ServerCertificateHolder _holder;
    private readonly ILogger<ServerTlsCertificateService> _logger;

    public ServerTlsCertificateService(ISystemSettingsRepository settings, IDataProtectionProvider dp, ServerCertificateHolder holder, ILogger<ServerTlsCertificateService> logger)
    {
        _settings  = settings;
        _protector = dp.CreateProtector(ProtectorPurpose);
        _holder    = holder;
        _logger    = logger;
    }

    /// <summary>
    /// Startup hook: sync the holder from the stored PFX, or provision one when none exists yet.
    /// Returns true when the holder now carries a certificate. A stored certificate that fails to
    /// load is logged and re-provisioned.
    /// </summary>
    public async Task<bool> InitializeAsync(int effectiveHttpPort, int effectiveHttpsPort, string? fallbackFqdn = null, CancellationToken ct = default)
    {
        // Without a known HTTPS listener port we can't place the cert on one, and the holder
        // callback would never be consulted — the app serves HTTP only.
        if (effectiveHttpsPort <= 0) return false;

        // Server settings hold the PFX blob, ports, thumbprint and source; the general settings
        // read through GetAsync hold ServerUrl.
        var settings = await _settings.GetServerSettingsAsync(ct);

        if (!string.IsNullOrWhiteSpace(settings.EncryptedServerPfx))
        {
            try
            {
                // The blob is a protected base64 string of a PFX stored without a password; a
                // decryption or format failure throws and falls through to re-provisioning.
                var pfx = Convert.FromBase64String(_protector.Unprotect(settings.EncryptedServerPfx));
                _holder.SetFromPfx(pfx, password: null);
                _logger.LogInformation("Loaded the server TLS certificate from the encrypted store (source={Source}).", settings.TlsCertSource);

                // A generated (TlsCertSource.Generated) cert must always name the CURRENT server
                // name as its subject CN / SAN, so renaming renames the listener cert on the next start.
                // Imported certs are left untouched — the operator supplied them and chose the name.
                try
                {
                    var settingsForName = await _settings.GetAsync(ct);
                    // A blank ServerUrl falls back to fallbackFqdn for the name check.
                    var forNamePromote = string.IsNullOrWhiteSpace(settingsForName.ServerUrl) ? fallbackFqdn : settingsForName.ServerUrl;
                    // An exception here is logged and the loaded stored certificate is kept.
                    await EnsureSelfSignedMatchesAsync(forNamePromote, "system:tls-init", ct);
                }
                catch (Exception nameEx)
                {
                    _logger.LogError(nameEx, "Failed to check the server TLS certificate name; keeping the loaded certificate.");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Execution continues into migration or minting, and the result replaces the
                // unreadable blob.
                _logger.LogError(ex, "Failed to load the encrypted server TLS certificate; will re-provision.");
            }
        }

        byte[] pfxBytes;
        TlsCertSource source;
        // A null result means nothing was exported, and a new certificate is minted instead.
        var exported = TlsCertificateManager.ExportStoreCertToPfx(settings.CertThumbprint);
        if (exported is not null)
        {
            _logger.LogInformation("Migrating the server TLS certificate off the Windows store into the encrypted store.");
            pfxBytes = exported;
            // Only the three import sources survive migration; any other value is recorded as
            // Generated, which later makes a self-issued certificate subject to renaming by
            // EnsureSelfSignedMatchesAsync.
            source   = settings.TlsCertSource is TlsCertSource.Upload or TlsCertSource.Es2GeneratedPfx or TlsCertSource.Es31ImportedPfx
                ? settings.TlsCertSource
                : TlsCertSource.Generated;
        }
        else
        {
            var cn = ServerUrlBuilder.NormalizeFqdn((await _settings.GetAsync(ct)).ServerUrl);
            // When both ServerUrl and fallbackFqdn normalise to empty, the empty name is still
            // passed to CreateSelfSignedPfx.
            if (string.IsNullOrEmpty(cn)) cn = ServerUrlBuilder.NormalizeFqdn(fallbackFqdn);

            _logger.LogInformation("No server TLS certificate found — minting a self-signed certificate (fqdn='{Fqdn}').", cn);
            pfxBytes = TlsCertificateManager.CreateSelfSignedPfx(cn);
            source   = TlsCertSource.Generated;
        }

        // Ports are filled only when no HTTPS port is stored: a stored 0 with effective ports 8443
        // and 8080 saves both, a stored 443 is kept, and HttpPort is set only when the effective
        // value is positive.
        if (settings.HttpsPort <= 0)
        {
            settings.HttpsPort = effectiveHttpsPort;
            if (effectiveHttpPort > 0) settings.HttpPort = effectiveHttpPort;
        }

        // Single funnel: PFX cleanup -> data-protection encrypt -> persist -> holder swap.
        var normalized = TlsCertificateManager.NormalizePfx(pfxBytes, null);
        await SaveAndSwapAsync(settings, normalized, source, actor: "system:tls-init", ct);
        return true;
    }

    /// <summary>
    /// Uses the given PFX (normalised before anything is persisted) as the server certificate,
    /// persists it and swaps the live listener certificate. A PFX that fails normalisation
    /// throws before the stored certificate is touched.
    /// </summary>
    public async Task ApplyPfxAsync(byte[] pfxBytes, string? password, TlsCertSource source, string actor, CancellationToken ct = default)
    {
        // Normalising first means a bad PFX or a wrong password throws before the settings are
        // read or written.
        var normalized = TlsCertificateManager.NormalizePfx(pfxBytes, password);
        var settings   = await _settings.GetServerSettingsAsync(ct);
        await SaveAndSwapAsync(settings, normalized, source, actor, ct);
    }

    /// <summary>
    /// Mints a fresh self-signed server certificate for the CURRENT server name and applies it
    /// through <see cref="ApplyPfxAsync"/>.
    /// </summary>
    public async Task RegenerateSelfSignedAsync(string actor, CancellationToken ct = default)
    {
        // Unlike InitializeAsync, this has no fallback name when ServerUrl is blank.
        var fqdn     = ServerUrlBuilder.NormalizeFqdn((await _settings.GetAsync(ct)).ServerUrl);
        var selfPfx  = TlsCertificateManager.CreateSelfSignedPfx(fqdn);
        await ApplyPfxAsync(selfPfx, null, TlsCertSource.Generated, actor, ct);
    }

    /// <summary>
    /// Keeps a SELF-SIGNED server certificate's subject CN + SAN naming the configured server name: when the CURRENT
    /// certificate is self-issued, its source is <see cref="TlsCertSource.Generated"/>, and it does not cover
    /// <paramref name="fqdn"/> (e.g. the operator renamed the server), the leaf is regenerated against the new name.
    /// Certificates from any other source are never touched - the operator supplied those and chose the name themselves.
    /// Returns whether a regeneration happened.
    /// </summary>
    public async Task<bool> EnsureSelfSignedMatchesAsync(string? fqdn, string actor, CancellationToken ct = default)
    {
        var host = ServerUrlBuilder.NormalizeFqdn(fqdn);
        var leaf = _holder.Leaf;
        // Returns false when there is no name to compare or no live certificate yet.
        if (string.IsNullOrEmpty(host) || leaf is null) return false;
        var settings = await _settings.GetServerSettingsAsync(ct);
        // The decision uses the stored source, not anything read from the certificate.
        if (settings.TlsCertSource != TlsCertSource.Generated) return false;
        if (!leaf.Subject.Equals(leaf.Issuer, StringComparison.OrdinalIgnoreCase)) return false;   // not self-issued
        if (TlsCertificateManager.LeafCoversHost(leaf, host)) return false;                        // already names the current host
        _logger.LogInformation("The self-signed server certificate ({Subject}) does not name the configured server name '{Fqdn}' - regenerating it.", leaf.Subject, host);
        var pfx = TlsCertificateManager.CreateSelfSignedPfx(host);
        // ApplyPfxAsync does not call back into this method, so a regeneration cannot loop.
        await ApplyPfxAsync(pfx, null, TlsCertSource.Generated, actor, ct);
        return true;
    }

    // shared tail for every install path: (normalized PFX) -> data-protection encrypt -> EncryptedServerPfx/CertThumbprint -> holder swap
    private async Task SaveAndSwapAsync(KestrelServerSettings settings, byte[] normalizedPfx, TlsCertSource source, string actor, CancellationToken ct)
    {
        settings.TlsCertSource    = source;
        settings.EncryptedServerPfx = _protector.Protect(Convert.ToBase64String(normalizedPfx));
        // Clearing CertThumbprint means a later InitializeAsync passes null, not the old store
        // thumbprint, to ExportStoreCertToPfx.
        settings.CertThumbprint   = null;
        // Saving before the swap means a failed save throws with the listener still on its old
        // certificate.
        await _settings.SaveServerSettingsAsync(settings, actor, ct);
        _holder.SetFromPfx(normalizedPfx, null);
        _logger.LogInformation("Applied server TLS certificate (source={Source}) and hot-swapped it onto the listener.", source);
    }

    /// <summary>
    /// Metadata for the certificate currently on the listener (no key material), or null.
    /// </summary>
    public TlsLeafInfo? GetCurrentInfo()
    {
        var leaf = _holder.Leaf;
        if (leaf is null) return null;
        // Times are converted to UTC, the thumbprint is stripped of spaces and uppercased, and
        // IsSelfSigned compares subject with issuer.
        return new TlsLeafInfo(
            leaf.Subject,
            leaf.Issuer,
            leaf.NotBefore.ToUniversalTime(),
            leaf.NotAfter.ToUniversalTime(),
            IsSelfSigned: leaf.Subject.Equals(leaf.Issuer, StringComparison.OrdinalIgnoreCase),
            Thumbprint: (leaf.Thumbprint ?? string.Empty).Replace(" ", "").ToUpperInvariant());
    }
}
