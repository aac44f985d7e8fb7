/*
 * Keeps one agent identity CA per node, which it creates on first use, renews with the same key,
 * replaces with a new key or retires, and a TLS server certificate for the agent port signed by
 * it. Every path that changes the CA runs under _lock, reads and writes through repositories from
 * a short-lived scope, then rebuilds the in-memory caches: the issuing CA, the trusted
 * generations, the PEM bundle and the revoked-serial set. Connection checks read those caches
 * without locking, because each refresh replaces a whole reference rather than editing a
 * collection in place. The TLS certificate is issued once and cached apart, under its own lock,
 * after making sure the CA exists.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Templates;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// AgentIdentityCaService is a singleton service that owns the two-tier PKI lifecycle for
/// the Agent Identity CA and its dynamically-issued agent-port server certificate.</summary>
/// <remarks>
/// Singleton lifetime is required so the cached BouncyCastle certificate, trust bundle, and
/// revoked-serial set survive across all requests.</remarks>
public sealed class AgentIdentityCaService(
    IServiceScopeFactory scopeFactory,
    ILogger<AgentIdentityCaService> logger) : IAgentIdentityCaService
{
    // ── Issuing CA cache ──────────────────────────────────────────────────

    private CertificateAuthority? _cachedCa;
    /// <summary>
    /// Parsed form of _cachedCa.CertificatePem. The two are always assigned together under _lock,
    /// so they describe the same generation.
    /// </summary>
    private Org.BouncyCastle.X509.X509Certificate? _cachedBcCert;
    /// <summary>
    /// Assigned once under _tlsLock and never cleared in this class, so renewals, rekeys and
    /// retirements leave the agent-port certificate as it was until the process restarts.
    /// </summary>
    private X509Certificate2? _cachedAgentTlsCert;
    /// <summary>
    /// Guards provisioning, renewal, rekey and retirement. Holders may go on to take _revokedLock,
    /// and _tlsLock holders may take this one, so locks are always taken in the order _tlsLock,
    /// _lock, _revokedLock and never the reverse.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    // ── Trust-set caches ──────────────────────────────────────────────────
    // _cachedTrusted holds the BouncyCastle certs for every LIVE (non-retired) generation so
    // the mTLS chain validator trusts both the issuing CA and the previous one during a rekey
    // rollover; _cachedBundlePem is the same set concatenated, served to agents. Both are
    // refreshed with the issuing-CA cache and whenever a generation is rotated/retired.
    private IReadOnlyList<Org.BouncyCastle.X509.X509Certificate> _cachedTrusted = [];
    /// <summary>
    /// Stays empty until the first provision or refresh.
    /// </summary>
    private string _cachedBundlePem = string.Empty;

    // _cachedRevokedSerials is shared by all agents.
    // When the set is refreshed, this entire instance is simply swapped with a new snapshot.
    private IReadOnlySet<string> _cachedRevokedSerials = new HashSet<string>();

    // ── TLS cert cache ────────────────────────────────────────────────────
    private readonly SemaphoreSlim _tlsLock = new(1, 1);

    // Dedicated lock for the in-memory revoked-serial snapshot. Kept separate from
    // _lock (which guards CA provisioning/renewal/rekey) so a slow Agent Identity CA
    // operation can never block a standalone revoked-serial refresh.
    private readonly SemaphoreSlim _revokedLock = new(1, 1);

    // ── Public interface ──────────────────────────────────────────────────
    /// <inheritdoc />

    public async Task<CertificateAuthority> GetOrProvisionAsync(CancellationToken ct = default)
    {
        // Unlocked fast path: once a CA is cached, callers never touch the semaphore.
        if (_cachedCa is not null)
        {
            return _cachedCa;
        }

        await _lock.WaitAsync(ct);
        try
        {
            // Checked again after acquiring the lock, because a caller that waited may find the CA
            // already provisioned by the holder; without this, two first-run callers would each
            // create a CA.
            if (_cachedCa is not null)
            {
                return _cachedCa;
            }

            // Dependencies come from a scope that is disposed when the method returns, so nothing
            // resolved here is held by this long-lived service.
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            IServiceProvider sp = scope.ServiceProvider;

            ICaRepository caRepo = sp.GetRequiredService<ICaRepository>();
            ITemplateRepository templateRepo = sp.GetRequiredService<ITemplateRepository>();
            ICaEngine caEngine = sp.GetRequiredService<ICaEngine>();
            ISystemSettingsRepository settingsRepo = sp.GetRequiredService<ISystemSettingsRepository>();

            // An existing CA goes through the same housekeeping as a new one, so a restarted
            // process rebuilds every cache from the stored state.
            CertificateAuthority? existing = await caRepo.GetAgentIdentityCaAsync(ct);
            if (existing is not null)
            {
                logger.LogDebug("Agent Identity CA already exists (Id={Id})", existing.Id);
                // Run even when the CA already exists, so a template that was seeded after the CA
                // or points at another CA is corrected on startup.
                await EnsureTemplateIssuingCaAsync(templateRepo, existing, ct);
                _cachedBcCert = ParseBcCert(existing.CertificatePem);
                await RefreshTrustCacheAsync(caRepo, ct);
                await RefreshRevokedSerialsAsync(ct);
                // Set last: the unlocked fast path returns as soon as it is set, so the trust
                // caches must be filled first, and a refresh that throws leaves it unset for a retry.
                _cachedCa = existing;
                return existing;
            }

            // ── First run — provision the Agent Identity CA ──────────────
            logger.LogInformation("Provisioning Agent Identity CA for the first time…");

            // The base URL is handed to the CA engine as part of the init request; the same
            // fallback is used when a rekey builds its request.
            SystemSettings settings = await settingsRepo.GetAsync(ct);
            string baseUrl = ServerUrlBuilder.BuildHttpBase(settings.ServerUrl, settings.ServerSettings);
            if (string.IsNullOrEmpty(baseUrl))
            {
                // Used when the settings yield an empty string, so initialisation always gets a
                // non-empty base URL.
                baseUrl = "http://localhost";
            }

            // The first generation has a fixed subject, a P-384 key and 20 years of validity. A
            // rekey uses the same subject and key type but takes its validity from the caller
            // (default 10).
            CaInitRequest initRequest = new()
            {
                CommonName = "Syvanex TeldaBex Agent Identity CA",
                Organization = "Syvanex TeldaBex Internal",
                OrganizationalUnit = "Agent Infrastructure",
                KeyAlgorithm = KeyAlgorithm.EcdsaP384,
                ValidityYears = 20,
                BaseUrl = baseUrl,
            };

            CertificateAuthority ca = await caEngine.InitialiseAsync(initRequest, ct);
            // The flag is set and saved by a separate update after InitialiseAsync returns. If
            // that update throws, the CA created by InitialiseAsync stays without the flag and no
            // cache is set.
            ca.IsAgentIdentityCa = true;
            await caRepo.UpdateAsync(ca, ct);

            await EnsureTemplateIssuingCaAsync(templateRepo, ca, ct);

            _cachedBcCert = ParseBcCert(ca.CertificatePem);
            await RefreshTrustCacheAsync(caRepo, ct);
            await RefreshRevokedSerialsAsync(ct);
            _cachedCa = ca;
            logger.LogInformation(
                "Agent Identity CA provisioned: Id={Id}, Thumbprint={Thumbprint}, NotAfter={NotAfter:o}",
                ca.Id, ca.Thumbprint, ca.NotAfter);

            return ca;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Org.BouncyCastle.X509.X509Certificate> GetCaCertificateAsync(CancellationToken ct = default)
    {
        // Lock-free read. It stays set after the first provision and is replaced by renewals and
        // rekeys.
        if (_cachedBcCert is not null)
        {
            return _cachedBcCert;
        }

        // GetOrProvisionAsync assigns _cachedBcCert on both its existing-CA and first-run paths,
        // so when it returns normally the value is non-null.
        await GetOrProvisionAsync(ct); // populates _cachedBcCert
        return _cachedBcCert!;
    }

    /// <inheritdoc />
    public async Task<string> GetCaCertPemAsync(CancellationToken ct = default)
    {
        CertificateAuthority ca = await GetOrProvisionAsync(ct);
        return ca.CertificatePem;
    }

    /// <inheritdoc />
    public async Task<string> GetTrustBundlePemAsync(CancellationToken ct = default)
    {
        // The bundle holds every live generation, not only the issuing one. During a rekey
        // rollover it holds at least two certificates.
        await GetOrProvisionAsync(ct); // ensures the cache is populated
        return _cachedBundlePem;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Org.BouncyCastle.X509.X509Certificate>> GetTrustedCaCertificatesAsync(
        CancellationToken ct = default)
    {
        await GetOrProvisionAsync(ct); // ensures the cache is populated
        return _cachedTrusted;
    }

    /// <summary>
    /// Determines whether the specified certificate serial number has been revoked by
    /// checking the high-performance, lock-free in-memory cache.
    /// </summary>
    public bool IsRevoked(string serialHex) => _cachedRevokedSerials.Contains(serialHex);

    /// <summary>
    /// Refreshes the in-memory hash set of revoked serial numbers by querying the database.
    /// Guards against concurrent refreshes using an isolated async lock.
    /// </summary>
    public async Task RefreshRevokedSerialsAsync(CancellationToken ct = default)
    {
        // Only this lock is taken, so a revocation refresh can run while _lock is held by another
        // thread. When called from inside a _lock section, this lock is taken second.
        await _revokedLock.WaitAsync(ct);
        try
        {
            // Uses its own scope, so it can be called on its own, not only from within the other
            // methods.
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            IServiceProvider sp = scope.ServiceProvider;

            ICaRepository caRepo = sp.GetRequiredService<ICaRepository>();
            ICertificateRepository certRepo = sp.GetRequiredService<ICertificateRepository>();

            // Agents authenticate against every trusted (live) generation, so a cert revoked under
            // an earlier generation is still revoked. Collect from all LIVE generations — including
            // the issuing one. GetAgentIdentityCasAsync(false) returns exactly the trusted set
            // (issuing + non-retired previous), so superseded-but-not-yet-retired intermediates are in
            // scope during a rekey rollover.
            IReadOnlyList<CertificateAuthority> liveCas = await caRepo.GetAgentIdentityCasAsync(false, ct);

            // Built locally and published with one reference assignment below, so IsRevoked never
            // sees a half-filled set. The default comparer is ordinal and case-sensitive, so
            // serial "0A1B" and "0a1b" count as different.
            HashSet<string> serials = [];
            foreach (CertificateAuthority ca in liveCas)
            {
                // One query per live generation: an issuing CA plus one unretired predecessor
                // means two queries.
                IReadOnlyList<IssuedCertificate> revokedSlice = await certRepo.GetAllRevokedAsync(ca.Id, ct);
                foreach (IssuedCertificate cert in revokedSlice)
                {
                    serials.Add(cert.SerialNumber);
                }
            }

            // Serials from generations retired since the last refresh drop out here, since only
            // live generations are queried.
            _cachedRevokedSerials = serials;
        }
        finally
        {
            _revokedLock.Release();
        }
    }

    /// <summary>
    /// Handles Agent Identity CA renewal/same-key rotation: re-signs the current CA
    /// with a new validity window but retains the exact same cryptographic key pair.
    /// </summary>
    public async Task RenewSameKeyAsync(int validityYears = 10, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            IServiceProvider sp = scope.ServiceProvider;

            ICaRepository caRepo = sp.GetRequiredService<ICaRepository>();
            ICaEngine caEngine = sp.GetRequiredService<ICaEngine>();

            // Renewal never provisions: with no agent identity CA stored, it throws before any
            // engine call and the caches are left untouched.
            CertificateAuthority current = await caRepo.GetAgentIdentityCaAsync(ct)
                ?? throw new InvalidOperationException("No Agent Identity CA exists to renew.");

            // The renewed CA, not the stored one, becomes the cached CA below and is also the one
            // passed to RotateScepRaCertAsync.
            CertificateAuthority renewed = await caEngine.RenewSelfSignedCaSameKeyAsync(current, validityYears, ct);

            // Re-issue the SCEP RA certificate against the renewed CA.
            await caEngine.RotateScepRaCertAsync(renewed, ct);

            // Caches change only after both engine calls succeed. If either throws, the previous
            // CA stays cached.
            _cachedCa = renewed;
            _cachedBcCert = ParseBcCert(renewed.CertificatePem);
            await RefreshTrustCacheAsync(caRepo, ct);
            await RefreshRevokedSerialsAsync(ct);
            logger.LogWarning(
                "Agent Identity CA renewed (same key): NotAfter={NotAfter:o}, Thumbprint={Thumb}",
                renewed.NotAfter, renewed.Thumbprint);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Performs a key rollover (rekey) of the Agent Identity CA: generates a NEW key pair,
    /// makes it the issuing CA, and keeps the previous generation trusted until it is retired.
    /// </summary>
    /// <remarks>
    /// The new generation is provisioned through <see cref="ICaEngine.InitialiseAsync"/>. We then
    /// re-run the normal provision housekeeping (template repatch, trust cache refresh) so the new
    /// issuing CA is the one agents are issued under.
    /// </remarks>
    public async Task<CertificateAuthority> RotateRekeyAsync(int validityYears = 10, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            IServiceProvider sp = scope.ServiceProvider;

            ICaRepository caRepo = sp.GetRequiredService<ICaRepository>();
            ICaEngine caEngine = sp.GetRequiredService<ICaEngine>();
            ITemplateRepository templateRepo = sp.GetRequiredService<ITemplateRepository>();
            ISystemSettingsRepository settingsRepo = sp.GetRequiredService<ISystemSettingsRepository>();

            // Read only so its Id can go in the log line. It may be null, and it is never changed
            // by this method.
            CertificateAuthority? previous = await caRepo.GetAgentIdentityCaAsync(ct);

            SystemSettings settings = await settingsRepo.GetAsync(ct);
            string baseUrl = ServerUrlBuilder.BuildHttpBase(settings.ServerUrl, settings.ServerSettings);
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = "http://localhost";
            }

            // InitialiseAsync creates a NEW self-signed CA; it is then flagged IsAgentIdentityCa=true.
            // The previous generation stays trusted until it is explicitly retired.
            CaInitRequest initRequest = new()
            {
                CommonName = "Syvanex TeldaBex Agent Identity CA",
                Organization = "Syvanex TeldaBex Internal",
                OrganizationalUnit = "Agent Infrastructure",
                KeyAlgorithm = KeyAlgorithm.EcdsaP384,
                ValidityYears = validityYears,
                BaseUrl = baseUrl,
            };

            // The previous generation is not touched here, so both generations stay in the live
            // set (and trusted) until RetireSupersededAsync marks the older one retired.
            CertificateAuthority next = await caEngine.InitialiseAsync(initRequest, ct);
            next.IsAgentIdentityCa = true;
            await caRepo.UpdateAsync(next, ct);

            // Moves the agent mTLS template to the new generation, so from here on agent
            // certificates are issued under the new key.
            await EnsureTemplateIssuingCaAsync(templateRepo, next, ct);

            // The agent-port TLS certificate stays cached. It was signed by the previous
            // generation, which is still trusted.
            _cachedCa = next;
            _cachedBcCert = ParseBcCert(next.CertificatePem);
            await RefreshTrustCacheAsync(caRepo, ct);
            await RefreshRevokedSerialsAsync(ct);
            logger.LogWarning(
                "Agent Identity CA rekeyed. New issuing Id={NewId} Thumb={Thumb}; previous Id={PrevId} kept trusted for the rollover.",
                next.Id, next.Thumbprint, previous?.Id);

            return next;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Retires every live Agent Identity CA generation except the current issuing one — once they can
    /// have no unexpired agent leaf, they are no longer needed for chain validation.
    /// </summary>
    public async Task<int> RetireSupersededAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            ICaRepository caRepo = scope.ServiceProvider.GetRequiredService<ICaRepository>();

            // If no issuing CA is found, nothing is skipped and every live generation is retired.
            CertificateAuthority? issuing = await caRepo.GetAgentIdentityCaAsync(ct);
            IReadOnlyList<CertificateAuthority> live = await caRepo.GetAgentIdentityCasAsync(false, ct);

            int retired = 0;
            foreach (CertificateAuthority g in live)
            {
                // Only the current issuing generation survives. The loop does not look at leaf
                // expiry.
                if (issuing is not null && g.Id == issuing.Id)
                {
                    continue;
                }

                // Retirement is a timestamp on the stored CA, not a deletion. Each generation gets
                // its own UtcNow reading, so timestamps within one call can differ slightly.
                g.AgentIdentityCaRetiredAt = DateTime.UtcNow;
                await caRepo.UpdateAsync(g, ct);
                retired++;
                logger.LogWarning("Retired superseded Agent Identity CA generation {Id} ({Thumb}).", g.Id, g.Thumbprint);
            }

            // Run even when nothing was retired. Afterwards retired generations are gone from the
            // trusted set, the bundle and the revoked-serial set.
            await RefreshTrustCacheAsync(caRepo, ct);
            await RefreshRevokedSerialsAsync(ct);
            // The warning appears only when at least one generation was retired; the returned
            // count is 0 otherwise.
            if (retired > 0)
            {
                logger.LogWarning("Retired {Count} Agent Identity CA generation(s). Restart the app so the agent-port TLS listener is re-issued from the current issuing CA.", retired);
            }

            return retired;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reports this node's Agent Identity CA generations for the operator CA-status surface.
    /// </summary>
    public async Task<AgentIdentityCaStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // Takes no lock and ignores the caches. The answer reflects the repository at call time,
        // even while a rekey holds _lock.
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        ICaRepository caRepo = scope.ServiceProvider.GetRequiredService<ICaRepository>();

        CertificateAuthority? issuing = await caRepo.GetAgentIdentityCaAsync(ct);
        // Passing true includes retired generations, unlike the false used for the trust and
        // revocation sets.
        IReadOnlyList<CertificateAuthority> all = await caRepo.GetAgentIdentityCasAsync(true, ct);

        // One entry per stored generation. ScepRaNotAfter comes from parsing that
        // generation's ScepRaCertPem and is null when that PEM is missing or unreadable.
        List<AgentIdentityCaGeneration> gens = all.Select(g => new AgentIdentityCaGeneration(
            g.Id, g.Name, g.Thumbprint, g.NotBefore, g.NotAfter,
            IsIssuing: issuing is not null && g.Id == issuing.Id,
            IsRetired: g.AgentIdentityCaRetiredAt is not null,
            ScepRaNotAfter: TryParseNotAfter(g.ScepRaCertPem)))
            .ToList();

        // Counts unretired generations: issuing plus one predecessor gives 2, so true. After
        // RetireSupersededAsync only the issuing one remains, so false.
        bool rekeyInProgress = gens.Count(g => !g.IsRetired) > 1;
        return new AgentIdentityCaStatus(gens, rekeyInProgress);
    }

    /// <summary>Parses the <c>NotAfter</c> of a PEM certificate, or <c>null</c> if unreadable.</summary>
    private static DateTime? TryParseNotAfter(string? certPem)
    {
        // Null, empty or whitespace input yields null without an attempt to parse.
        if (string.IsNullOrWhiteSpace(certPem)) return null;
        try
        {
            using X509Certificate2 x = X509Certificate2.CreateFromPem(certPem.AsSpan());
            // Converted to UTC so callers get a UTC value whatever the machine's time zone; any
            // parse failure falls through to null below.
            return x.NotAfter.ToUniversalTime();
        }
        catch { return null; }
    }

    /// <summary>
    /// Retrieves the dynamic agent-port TLS server certificate, provisioning it on first call.
    /// </summary>
    public async Task<X509Certificate2> GetOrProvisionAgentTlsCertAsync(
        string serverHostname,
        IEnumerable<string>? additionalDnsNames = null,
        CancellationToken ct = default)
    {
        // Unlocked fast path. After the first issuance every caller gets the same instance.
        if (_cachedAgentTlsCert is not null)
        {
            return _cachedAgentTlsCert;
        }

        await _tlsLock.WaitAsync(ct);
        try
        {
            // Second check after waiting, so concurrent first callers issue only one certificate.
            if (_cachedAgentTlsCert is not null)
            {
                return _cachedAgentTlsCert;
            }

            // Ensure the Agent Identity CA exists before signing a server cert.
            await GetOrProvisionAsync(ct);

            // GetOrProvisionAsync above has set _cachedCa, which supplies overrideCaId below.
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            ICaEngine caEngine = scope.ServiceProvider.GetRequiredService<ICaEngine>();

            logger.LogInformation(
                "Provisioning agent-port TLS certificate for hostname '{Host}'…",
                serverHostname);

            // Case-insensitive de-duplication keeps the first spelling: "Agent.Host" followed by
            // "agent.host" yields a single SAN "Agent.Host".
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            List<SubjectAlternativeName> sans = [];

            void AddSan(string name)
            {
                // Blank names and repeats are dropped silently, so a blank serverHostname adds no
                // SAN while the subject still becomes "CN=" with it.
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) return;
                sans.Add(new SubjectAlternativeName
                {
                    Type = SanType.DnsName,
                    Value = name,
                });
            }

            // SAN order is hostname, then extra names in the order given, then "localhost".
            // "localhost" is always present unless it was already added earlier.
            AddSan(serverHostname);
            foreach (string extra in additionalDnsNames ?? [])
            {
                AddSan(extra);
            }
            AddSan("localhost");

            (CertificateIssuanceResult issuanceResult, string keyPem) = await caEngine.GenerateAndIssueAsync(
                templateId: BuiltInTemplates.WebServerId,
                subjectDn: $"CN={serverHostname}",
                sans: sans,
                metadata: new Dictionary<string, string?> { ["Purpose"] = "AgentPortTls" },
                issuingCaId: _cachedCa!.Id,
                ct: ct,
                allowAgentIdentityCa: true);

            // Extract the leaf cert PEM from the chain PEM.
            // The chain may contain multiple certs; the leaf is always first.
            string leafPem = ExtractFirstCertPem(issuanceResult.ChainPem);
            // Cached for the life of the process. The chain PEM is passed too, so intermediates
            // can be bundled with the leaf.
            _cachedAgentTlsCert = BuildX509WithKey(leafPem, keyPem, issuanceResult.ChainPem);

            logger.LogInformation(
                "Agent-port TLS certificate provisioned: Thumbprint={Thumbprint}, ExpiresAt={ExpiresAt:o}",
                issuanceResult.Thumbprint, issuanceResult.ExpiresAt);

            return _cachedAgentTlsCert;
        }
        finally
        {
            _tlsLock.Release();
        }
    }

    // ── Private helpers ───────────────────────────────────────────────────

    /// <summary>
    /// Ensures the AgentMtls built-in template has IssuingCaId pointing to the Agent Identity CA.
    /// </summary>
    private async Task EnsureTemplateIssuingCaAsync(
        ITemplateRepository templateRepo, CertificateAuthority ca, CancellationToken ct)
    {
        // Missing template and wrong CA id are the only cases that lead to a write. A template
        // already pointing at this CA is left as it is.
        CertificateTemplate? mtls = await templateRepo.GetByIdAsync(
            BuiltInTemplates.AgentMtlsId, ct);

        if (mtls is null)
        {
            // Logged without throwing, so provisioning continues when the template is missing.
            logger.LogWarning(
                "AgentMtls template not found; will be patched on next startup once seeder runs.");
            return;
        }

        if (mtls.IssuingCaId == ca.Id)
        {
            return; // already correct
        }

        // Any earlier issuing CA id on the template is overwritten, which is how a rekey moves
        // issuance to the new generation.
        mtls.IssuingCaId = ca.Id;
        await templateRepo.UpdateAsync(mtls, ct);
        logger.LogInformation(
            "Patched AgentMtls template IssuingCaId → {CaId}", ca.Id);
    }

    /// <summary>
    /// Populates <see cref="_cachedTrusted"/> (BouncyCastle certs for every LIVE generation) and
    /// <see cref="_cachedBundlePem"/> (the same set concatenated, served to agents). Called whenever the
    /// live generation set changes — provision, renewal, rekey, retire — so the mTLS validator's trusted set and
    /// the agent trust bundle stay in step with the issuing CA and any rollover overlap.
    /// </summary>
    private async Task RefreshTrustCacheAsync(ICaRepository caRepo, CancellationToken ct)
    {
        // false excludes retired generations, which is what drops them from trust after
        // RetireSupersededAsync.
        IReadOnlyList<CertificateAuthority> live = await caRepo.GetAgentIdentityCasAsync(false, ct);
        List<Org.BouncyCastle.X509.X509Certificate> bc = new(live.Count);
        System.Text.StringBuilder sb = new();
        foreach (CertificateAuthority g in live)
        {
            bc.Add(ParseBcCert(g.CertificatePem));
            // Each PEM is trimmed and then ends with exactly one line break, so the concatenated
            // blocks never run together or have blank gaps.
            sb.AppendLine(g.CertificatePem.Trim());
        }
        // Both fields are replaced as whole references, so readers keep whichever complete
        // snapshot they already hold.
        _cachedTrusted = bc;
        _cachedBundlePem = sb.ToString();
    }

    /// <summary>Parses a PEM certificate into a BouncyCastle certificate.</summary>
    private static Org.BouncyCastle.X509.X509Certificate ParseBcCert(string pem)
    {
        using StringReader reader = new(pem);
        // Only the first PEM object is read. If that object is not a certificate, the cast throws.
        PemReader pemReader = new(reader);
        return (Org.BouncyCastle.X509.X509Certificate)pemReader.ReadObject();
    }

    /// <summary>
    /// Loads an X.509 certificate together with its private key and any
    /// chain (intermediate) certificates embedded in the issued PEM.
    /// </summary>
    private static X509Certificate2 BuildX509WithKey(string certPem, string privateKeyPem, string? fullChainPem = null)
    {
        using X509Certificate2 leaf = X509Certificate2.CreateFromPem(certPem.AsSpan(), privateKeyPem.AsSpan());

        // ── Build a cert collection: the leaf first, then the intermediates ──
        X509Certificate2Collection chain = new();

        // A null or blank chain leaves the collection holding only the leaf.
        if (!string.IsNullOrWhiteSpace(fullChainPem))
        {
            X509Certificate2Collection parsed = new();
            parsed.ImportFromPem(fullChainPem.AsSpan());
            foreach (X509Certificate2 cert in parsed)
            {
                // The leaf also appears in the chain PEM, so it is matched by thumbprint (ignoring
                // case) and skipped to avoid adding it twice.
                if (!string.Equals(cert.Thumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    chain.Add(cert);
                }
            }
        }

        // The leaf goes first, then the intermediates, in the order they appear in the chain PEM.
        X509Certificate2Collection pfxCollection = new() { leaf };
        pfxCollection.AddRange(chain);
        // Exporting to PKCS#12 and loading it again lets the key storage flags below apply to the
        // key that came from PEM.
        byte[] pfx = pfxCollection.Export(X509ContentType.Pfx)!;

        // On Windows: force MachineKeySet so the private key is accessible by HttpSys,
        // which runs as SYSTEM/Local Service during Windows Service execution.
        if (OperatingSystem.IsWindows())
        {
            // No password is used, since the PFX bytes exist only in memory between export and
            // load.
            return X509CertificateLoader.LoadPkcs12(
                pfx,
                null,
                X509KeyStorageFlags.MachineKeySet
                    | X509KeyStorageFlags.Exportable
                    | X509KeyStorageFlags.PersistKeySet);
        }

        // Outside Windows, default key storage is used.
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>Extracts the first PEM certificate block from a possibly multi-cert PEM chain.</summary>
    private static string ExtractFirstCertPem(string chainPem)
    {
        // Ordinal search for the standard PEM certificate marker; only the first BEGIN/END pair is
        // used.
        int start = chainPem.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal);
        if (start < 0)
        {
            // Without a BEGIN marker the whole input is returned, so the later PEM load gets the
            // original text.
            return chainPem; // No PEM header; return as-is
        }

        int end = chainPem.IndexOf("-----END CERTIFICATE-----", start, StringComparison.Ordinal);
        if (end < 0)
        {
            // Same fallback when there is a BEGIN marker with no END marker after it.
            return chainPem;
        }

        // The slice includes the 25-character END marker. With a BEGIN at index 0 and END at index
        // 600, it spans indexes 0 to 624 and drops every later block.
        return chainPem[start..(end + "-----END CERTIFICATE-----".Length)];
    }
}
