/*
 * Serves the SCEP endpoints of an enrollment service: capability and CA-certificate queries,
 * minting of one-time challenge tokens for an authenticated device-management caller, and
 * PKIOperation enrollment. Every public method first resolves an endpoint by its slug and then the
 * endpoint's template. The methods that need a CA share one rule: the endpoint's pinned CA when it
 * does not enforce approval rules, else the template's CA, else the active CA. ProcessEnrollAsync
 * unwraps the signed and enveloped request and authenticates it by a renewal signature, a static
 * password or a hashed token. It then submits the CSR through EnrollmentService, records token use
 * and asks the CA engine for the signed reply. Tokens minted by MintDynamicChallengeAsync are
 * redeemed there by the same hash lookup.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// Holds no per-request state beyond its injected dependencies. Every call reloads the endpoint,
/// template and CA from the repositories, so a configuration change applies to the next request
/// without any cache to clear.
/// </summary>
public sealed class ScepService : IScepService
{
    /// <summary>
    /// Each dependency is assigned once in the constructor and never reassigned, so the service can
    /// be shared across concurrent requests as far as its own fields go.
    /// </summary>
    private readonly ICaRepository _caRepo;
    private readonly ITemplateRepository _templateRepo;
    private readonly IScepChallengeRepository _challengeRepo;
    private readonly IScepEndpointRepository _scepEndpointRepo;
    private readonly IEnrollmentRequestRepository _requestRepo;
    private readonly ICertificateRepository _certRepo;
    private readonly EnrollmentService _enrollmentService;
    private readonly ICaEngine _caEngine;
    /// <summary>
    /// Decrypts the endpoint secrets stored at rest (the static and dynamic challenge passwords). A
    /// throw from it is handled differently by the two paths that use it: minting returns
    /// NotConfigured, while enrollment lets it reach the generic handler.
    /// </summary>
    private readonly IFieldEncryptor _fieldEncryptor;
    /// <summary>
    /// Directory-object provisioning for the Active-Directory-object SCEP mode. Optional so the
    /// DI graph resolves in hosts that never set the mode; when null, no provisioning is done.
    /// </summary>
    private readonly ScepAdProvisioningService? _adProvisioning;
    private readonly ILogger<ScepService> _logger;

    // Microsoft UPN SubjectAltName OID (NT Principal Name).
    private const string OidMicrosoftUpn = "1.3.6.1.4.1.311.20.2.3";

    /// <summary>
    /// Only adProvisioning has a default, so a host that never registers it still builds the
    /// service. Every other dependency is stored exactly as given, with no null check.
    /// </summary>
    public ScepService(
        ICaRepository caRepo,
        ITemplateRepository templateRepo,
        IScepChallengeRepository challengeRepo,
        IScepEndpointRepository scepEndpointRepo,
        IEnrollmentRequestRepository requestRepo,
        ICertificateRepository certRepo,
        EnrollmentService enrollmentService,
        ICaEngine caEngine,
        IFieldEncryptor fieldEncryptor,
        ILogger<ScepService> logger,
        ScepAdProvisioningService? adProvisioning = null)
    {
        _caRepo = caRepo;
        _templateRepo = templateRepo;
        _challengeRepo = challengeRepo;
        _scepEndpointRepo = scepEndpointRepo;
        _requestRepo = requestRepo;
        _certRepo = certRepo;
        _enrollmentService = enrollmentService;
        _caEngine = caEngine;
        _fieldEncryptor = fieldEncryptor;
        _adProvisioning = adProvisioning;
        _logger = logger;
    }

    // ── GetCACaps ──────────────────────────────────────────────────────────────
    // Advertised capabilities:
    //   POSTPKIOperation, GetNextCACert, SHA-256, SHA-512 — always.
    //   Renewal — advertised only when the endpoint is enabled and allows it.
    public async Task<string> GetCaCapsAsync(string slug, CancellationToken ct = default)
    {
        // An unknown slug gives null, and the property pattern treats null as a non-match. So an
        // unknown slug gets the four base capabilities rather than an error.
        var ep = await _scepEndpointRepo.GetBySlugAsync(slug, ct);
        var renewal = ep is { IsEnabled: true, AllowCertRenewal: true };
        // Capabilities are CRLF-separated, one per line. For example, an enabled endpoint with
        // AllowCertRenewal set gets five lines ending in Renewal, and any other endpoint gets
        // four.
        return renewal
            ? "POSTPKIOperation\r\nGetNextCACert\r\nSHA-256\r\nSHA-512\r\nRenewal"
            : "POSTPKIOperation\r\nGetNextCACert\r\nSHA-256\r\nSHA-512";
    }

    /// <summary>
    /// Returns null for every failure (unknown or disabled endpoint, inactive template, unresolved
    /// CA) and logs nothing. Unlike GetCaCertAsync, it does not apply the check for a static-mode
    /// endpoint that has no password.
    /// </summary>
    public async Task<byte[]?> GetNextCaCertAsync(string slug, CancellationToken ct = default)
    {
        var ep = await _scepEndpointRepo.GetBySlugAsync(slug, ct);
        if (ep is null || !ep.IsEnabled) return null;

        var template = await _templateRepo.GetByIdAsync(ep.TemplateId, ct);
        if (template is null || !template.IsActive) return null;

        // Same CA resolution as GetCACert — the CA this endpoint issues under. With no rollover the
        // "next" CA is the current one, so the content is the same as GetCACert returns.
        CertificateAuthority? ca = !ep.EnforceApprovalRules && ep.IssuingCaId.HasValue
            ? await _caRepo.GetByIdAsync(ep.IssuingCaId.Value, ct)
            : template.IssuingCaId.HasValue
                ? await _caRepo.GetByIdAsync(template.IssuingCaId.Value, ct)
                : await _caRepo.GetActiveAsync(ct);
        if (ca is null) return null;

        // The certs-only PKCS#7 is built entirely by the CA engine from the resolved CA record.
        return await _caEngine.BuildScepCaCertsPkcs7Async(ca, ct);
    }

    // ── GetCACert ──────────────────────────────────────────────────────────────
    // Identify the endpoint by its URL slug, then return the CA chain as a degenerate PKCS#7
    // certs-only SignedData for the endpoint's CA — the endpoint's pinned issuing CA when rule
    // enforcement is off, otherwise the template's assigned CA (fallback: active CA).
    public async Task<ScepGetCaCertResult?> GetCaCertAsync(
        string slug, string? deviceHint, string? requestorIp, CancellationToken ct = default)
    {
        var ep = await _scepEndpointRepo.GetBySlugAsync(slug, ct);
        if (ep is null || !ep.IsEnabled)
        {
            _logger.LogWarning("SCEP GetCACert: endpoint slug '{Slug}' not found or disabled", slug);
            return null;
        }

        var template = await _templateRepo.GetByIdAsync(ep.TemplateId, ct);
        if (template is null || !template.IsActive)
        {
            _logger.LogWarning("SCEP GetCACert: template {TemplateId} for endpoint '{Slug}' not found or inactive",
                ep.TemplateId, slug);
            return null;
        }

        // For example, with EnforceApprovalRules false and IssuingCaId set, the pinned CA is used.
        // With EnforceApprovalRules true, a pinned IssuingCaId is ignored and the template's CA is
        // used, or the active CA when the template names none. ProcessEnrollAsync decrypts with
        // the CA chosen by this same rule, so a client must encrypt to the certificate served
        // here.
        CertificateAuthority? ca = !ep.EnforceApprovalRules && ep.IssuingCaId.HasValue
            ? await _caRepo.GetByIdAsync(ep.IssuingCaId.Value, ct)
            : template.IssuingCaId.HasValue
                ? await _caRepo.GetByIdAsync(template.IssuingCaId.Value, ct)
                : await _caRepo.GetActiveAsync(ct);

        // A pinned or template CA id that no longer resolves does not fall back to the active CA.
        // Only a template with no IssuingCaId at all reaches GetActiveAsync.
        if (ca is null)
        {
            _logger.LogWarning("SCEP GetCACert for endpoint '{Slug}': CA not found or not initialised", slug);
            return null;
        }

        // A static-mode endpoint without a configured password could never validate an enrollment,
        // so it does not serve its CA chain either.
        if (ep.ChallengeMode == ScepChallengeMode.Static && string.IsNullOrWhiteSpace(ep.StaticPasswordProtected))
        {
            _logger.LogWarning("SCEP GetCACert '{Slug}': static mode enabled but no password configured.", slug);
            return null;
        }

        // Built only after every configuration check has passed, so a misconfigured endpoint
        // serves nothing rather than a usable chain.
        var pkcs7 = await _caEngine.BuildScepCaCertsPkcs7Async(ca, ct);

        _logger.LogInformation("SCEP GetCACert: served CA cert chain (PKCS#7) for endpoint '{Slug}' (mode: {Mode})",
            slug, ep.ChallengeMode);
        // The second and third fields of the result are always empty here, whatever the endpoint
        // mode.
        return new ScepGetCaCertResult(pkcs7, string.Empty, Guid.Empty);
    }

    // ── Dynamic challenge ──────────────────────────────────────────────────────
    // An MDM authenticates with the endpoint's configured challenge credential and receives a
    // one-time challenge token, which the PKIOperation path later redeems like any other token.
    //
    // Returns the outcome as a value rather than throwing, so the caller can distinguish a bad
    // credential from an endpoint that has the mode off and from one with no usable credential.
    public async Task<ScepMintChallengeResult> MintDynamicChallengeAsync(
        string slug, string? username, string? password, string? deviceHint, string? requestorIp,
        CancellationToken ct = default)
    {
        var ep = await _scepEndpointRepo.GetBySlugAsync(slug, ct);
        if (ep is null || !ep.IsEnabled)
        {
            _logger.LogWarning("SCEP challenge: endpoint slug '{Slug}' not found or disabled", slug);
            // Every failure result passes true as its last argument. Only the Minted result passes
            // the endpoint's DynamicChallengeNdesFormat flag in that position.
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.EndpointNotFound, null, null, 0, null, true);
        }

        // Only DynamicAdService endpoints mint here. An endpoint in Static or any other mode gets
        // NotEnabled even when a valid credential is presented.
        if (ep.ChallengeMode != ScepChallengeMode.DynamicAdService)
        {
            _logger.LogWarning("SCEP challenge: endpoint '{Slug}' is in {Mode} mode; the challenge URL is OTP-only.",
                slug, ep.ChallengeMode);
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.NotEnabled, null, null, 0, null, true);
        }

        // Both halves of the credential must be set. A username alone counts as not enabled, while
        // NotConfigured below is kept for a stored password that cannot be read.
        if (string.IsNullOrWhiteSpace(ep.DynamicChallengeUsername)
            || string.IsNullOrWhiteSpace(ep.DynamicChallengePasswordProtected))
        {
            _logger.LogInformation("SCEP challenge: endpoint '{Slug}' has no challenge credential configured; "
                                 + "refusing. Set a challenge username and password on the endpoint to let an "
                                 + "MDM fetch challenges.", slug);
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.NotEnabled, null, null, 0, null, true);
        }

        // A decrypt failure means the Data Protection key ring has changed — it must never be turned
        // into "bad credentials", because the caller's credential may well be fine.
        string storedPassword;
        try
        {
            // The null-forgiving operator only silences the compiler. The IsNullOrEmpty check that
            // follows still turns a null or empty result into NotConfigured.
            storedPassword = _fieldEncryptor.Unprotect(ep.DynamicChallengePasswordProtected)!;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "SCEP challenge: could not decrypt the dynamic challenge password for endpoint '{Slug}'. "
                + "This usually means the Data Protection key ring changed — re-save the credential.", slug);
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.NotConfigured, null, null, 0, null, true);
        }

        if (string.IsNullOrEmpty(storedPassword))
        {
            _logger.LogError("SCEP challenge: the stored challenge password for endpoint '{Slug}' decrypted to "
                           + "nothing; re-save the credential.", slug);
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.NotConfigured, null, null, 0, null, true);
        }

        // Compared only once the stored password is known to be readable and non-empty. So a
        // key-ring problem never appears as BadCredentials, and an empty stored value can never
        // match an empty presented one.
        if (!CredentialsMatch(username, password, ep.DynamicChallengeUsername, storedPassword))
        {
            // Only the presented username is logged, never the password.
            _logger.LogWarning("SCEP challenge: bad credentials for endpoint '{Slug}' from {Ip} (presented user '{User}')",
                slug, requestorIp ?? "unknown", string.IsNullOrEmpty(username) ? "(none)" : username);
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.BadCredentials, null, null, 0, null, true);
        }

        // The template is checked only after authentication, so a caller with a bad credential
        // learns nothing about whether the template is active.
        var template = await _templateRepo.GetByIdAsync(ep.TemplateId, ct);
        if (template is null || !template.IsActive)
        {
            _logger.LogWarning("SCEP challenge: template {TemplateId} for endpoint '{Slug}' not found or inactive",
                ep.TemplateId, slug);
            return new ScepMintChallengeResult(ScepMintChallengeOutcome.TemplateUnavailable, null, null, 0, null, true);
        }

        // The plain token leaves this method only in the result. The repository keeps its hash,
        // which ProcessEnrollAsync recomputes from the CSR's challengePassword to find this row.
        var token = ScepTokenGenerator.Generate();
        // For example, TokenExpiryMinutes of 60 at 10:00 UTC gives an ExpiresAt of 11:00 UTC.
        // ProcessEnrollAsync rejects the token once ExpiresAt is earlier than the current UTC
        // time.
        var expiresAt = DateTime.UtcNow.AddMinutes(ep.TokenExpiryMinutes);

        // Only the token's hash is stored; its use is governed by the endpoint's settings exactly as
        // for any other challenge token.
        var challenge = new ScepChallenge
        {
            TemplateId = ep.TemplateId,
            ScepEndpointId = ep.Id,
            TokenHash = ScepTokenHasher.Hash(token),
            DeviceHint = deviceHint,
            RequestorIpAddress = requestorIp,
            // The MDM identifies itself as whoever holds these credentials.
            CreatedBy = "ndes:" + ep.DynamicChallengeUsername,
            ExpiresAt = expiresAt,
        };

        // Saved before returning, so the token can be redeemed as soon as the caller has it.
        // EnrollmentRequestId and the expected-identity fields are not set here: the first
        // enrollment binds the token to a request, and a minted token carries no identity to
        // enforce.
        await _challengeRepo.SaveAsync(challenge, ct);
        _logger.LogInformation("SCEP challenge: minted a one-time challenge for endpoint '{Slug}' to '{User}' from {Ip}, "
                             + "expiring {Expiry:u}", slug, ep.DynamicChallengeUsername, requestorIp ?? "unknown", expiresAt);

        // The thumbprint lookup runs only on this success path and cannot fail the call; it yields
        // null when no thumbprint is available.
        return new ScepMintChallengeResult(
            ScepMintChallengeOutcome.Minted, token, expiresAt, ep.TokenExpiryMinutes,
            CaThumbprint: await TryGetCaThumbprintAsync(ep, template, ct),
            ep.DynamicChallengeNdesFormat);
    }

    // SCEP clients commonly send the bare account name, DOMAIN\user or user@domain; each form is
    // compared against the configured username as it stands — no domain/realm is assumed or appended.
    private static bool CredentialsMatch(string? user, string? pass, string expectedUser, string expectedPass)
    {
        // userOk ORs in every candidate without short-circuiting, so each form is compared. For
        // example, a presented 'CORP\mdm' against a configured 'mdm' fails on the full string but
        // matches on the stripped candidate 'mdm'. A configured 'CORP\mdm' still matches the
        // unchanged first candidate.
        var userOk = false;
        foreach (var candidate in UsernameCandidates(user ?? string.Empty))
            userOk |= FixedTimeEquals(candidate, expectedUser);
        // A missing password becomes the empty string. The minting path has already ensured the
        // stored password is non-empty, so a missing password can never match.
        var passOk = FixedTimeEquals(pass ?? string.Empty, expectedPass);
        return userOk & passOk; // bitwise AND, not && — both comparisons always run, whatever the first one said.
    }

    // Internal so tests can check which username forms are tried. Nothing here decides anything on
    // its own — CredentialsMatch decides, and still compares the exact configured value.
    internal static IEnumerable<string> UsernameCandidates(string presented)
    {
        // The presented string is always tried first and unchanged, so a configured value that
        // itself contains a domain part can still match exactly.
        yield return presented;
        // Everything after the LAST backslash (DOMAIN\user → user).
        var slash = presented.LastIndexOf('\\');
        if (slash >= 0 && slash < presented.Length - 1) yield return presented[(slash + 1)..];
        // Cuts at the first '@' and only when something comes before it. For example,
        // 'user@domain' yields 'user', while '@domain' yields no extra candidate. An empty
        // presented string yields only itself.
        var at = presented.IndexOf('@');
        if (at > 0) yield return presented[..at];
    }

    // Constant-time comparison of the UTF-8 encoded bytes.
    private static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // Best-effort thumbprint of the CA this endpoint issues under — informational only. A failure to
    // compute it, or that the CA has no stored certificate yet, must never be surfaced as a
    // challenge-minting failure, so any exception here is swallowed and reported as "not available".
    private async Task<string?> TryGetCaThumbprintAsync(
        ScepEndpoint ep, CertificateTemplate template, CancellationToken ct)
    {
        try
        {
            // Same three-way CA choice as the other entry points, so the reported thumbprint names
            // the CA that this endpoint's enrollments are decrypted and issued under.
            CertificateAuthority? ca = !ep.EnforceApprovalRules && ep.IssuingCaId.HasValue
                ? await _caRepo.GetByIdAsync(ep.IssuingCaId.Value, ct)
                : template.IssuingCaId.HasValue
                    ? await _caRepo.GetByIdAsync(template.IssuingCaId.Value, ct)
                    : await _caRepo.GetActiveAsync(ct);
            // A CA that is missing, or has no stored PEM yet, yields null without throwing.
            if (ca?.CertificatePem is null) return null;
            // SHA-1 of the encoded certificate, upper-case hex with no separators.
            using var pem = X509Certificate2.CreateFromPem(ca.CertificatePem.AsSpan());
            return pem.Thumbprint;
        }
        catch (Exception ex)
        {
            // Logged only at debug level; the caller still receives a Minted result with a null
            // thumbprint.
            _logger.LogDebug(ex, "SCEP challenge: could not compute the CA thumbprint for '{Slug}'.", ep.Slug);
            return null;
        }
    }

    // ── PKIOperation ──────────────────────────────────────────────────────────

    private static readonly DerObjectIdentifier OidScepTransactionId = new("2.16.840.1.113733.1.9.7");
    /// <summary>
    /// Both OIDs name signed attributes read from the request by ExtractScepResponseContext. Their
    /// values are carried into the success and pending replies.
    /// </summary>
    private static readonly DerObjectIdentifier OidScepSenderNonce = new("2.16.840.1.113733.1.9.5");

    /// <summary>
    /// Every authentication or message failure comes back as a result, never a throw. Inside the
    /// try block, only OperationCanceledException propagates. The endpoint, template and CA lookups
    /// before the try are not wrapped, so a repository failure there reaches the caller.
    /// </summary>
    public async Task<ScepEnrollResult> ProcessEnrollAsync(
        string slug,
        byte[] pkiMessageDer,
        string? requestorIp,
        CancellationToken ct = default)
    {
        // Identify the endpoint by its URL slug and resolve its template.
        var ep = await _scepEndpointRepo.GetBySlugAsync(slug, ct);
        // An unknown or disabled endpoint is reported with the same TemplateNotFound outcome as a
        // missing or inactive template.
        if (ep is null || !ep.IsEnabled)
            return Fail(ScepEnrollOutcome.TemplateNotFound, $"SCEP endpoint '{slug}' not found");

        var template = await _templateRepo.GetByIdAsync(ep.TemplateId, ct);
        if (template is null || !template.IsActive)
            return Fail(ScepEnrollOutcome.TemplateNotFound, $"Template for endpoint '{slug}' not found or inactive");

        // Resolve the issuing CA. When the endpoint does NOT enforce approval rules and pins its own
        // IssuingCaId, that CA is used. Otherwise the endpoint defers to the template's IssuingCaId,
        // falling back to the active CA.
        CertificateAuthority? ca;
        if (!ep.EnforceApprovalRules && ep.IssuingCaId.HasValue)
            ca = await _caRepo.GetByIdAsync(ep.IssuingCaId.Value, ct);
        else
            ca = template.IssuingCaId.HasValue
                ? await _caRepo.GetByIdAsync(template.IssuingCaId.Value, ct)
                : await _caRepo.GetActiveAsync(ct);
        // Checked before any message parsing, so a CA that cannot be resolved is reported even for
        // a malformed request.
        if (ca is null) return Fail(ScepEnrollOutcome.CaNotInitialised, "CA not found or not initialised");

        // Any structural / crypto failure while handling the SCEP message itself is surfaced
        // uniformly as a failure result rather than an unhandled exception.
        try
        {
            // Malformed DER throws here, and the generic handler turns it into TransientError
            // carrying the exception message.
            var outerSigned = new CmsSignedData(pkiMessageDer);
            // Transaction id and sender nonce are captured before any validation, so both the
            // success and the pending reply can echo them back.
            var scepCtx = ExtractScepResponseContext(outerSigned);
            // Null when the message embeds no certificate matching its first signer. The value is
            // passed to the success response unchanged.
            var signerCertDer = ExtractRequestSignerCertDer(outerSigned);

            // Extract the inner PKCS#10 + challengePassword from the envelope.
            var signedContent = outerSigned.SignedContent;
            if (signedContent is null)
                return Fail(ScepEnrollOutcome.TransientError, "SCEP message has no content");

            byte[] innerBytes;
            using (var ms = new MemoryStream())
            {
                // Copies the encapsulated content out of the signed wrapper into a byte array,
                // which the CA engine then decrypts with the resolved CA's key.
                signedContent.Write(ms);
                innerBytes = ms.ToArray();
            }

            // Untrusted input (the client's EnvelopedData): any failure to decrypt or parse it is
            // reported as the same uniform transient failure.
            byte[] envelopeContent;
            try
            {
                // Decryption uses the CA resolved above, so the client must have encrypted to the
                // certificate that GetCACert serves for the same slug.
                envelopeContent = await _caEngine.DecryptScepEnvelopeAsync(ca, innerBytes, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SCEP: failed to decrypt envelope for endpoint '{Slug}'", slug);
                return Fail(ScepEnrollOutcome.TransientError, "Could not decrypt SCEP envelope");
            }

            // The decrypted bytes are a DER PKCS#10. A parse failure is caught by the generic
            // handler as TransientError.
            var pkcs10 = new Pkcs10CertificationRequest(envelopeContent);
            // Null when the CSR has no challengePassword attribute, or when its value is not a
            // UTF8, Printable or IA5 string.
            var challengePassword = ExtractChallengePassword(pkcs10);
            // The PEM form is what the CSR parser, the enrollment pipeline and the
            // success-response builder all take. It is parsed again wherever subject or SAN values
            // are needed.
            var pemCsr = _caEngine.DerToPem(envelopeContent, "CERTIFICATE REQUEST");

            // Authenticated renewal: the request is signed by a currently valid, active cert this CA
            // issued, carries the same subject + UPN, and the endpoint opts in. Such a renewal needs no
            // challenge. Anything weaker falls through to the challenge path.
            bool renewalAuthenticated = false;
            // Only an opted-in endpoint, a verified renewal and a matching identity together skip
            // the challenge. Every other combination, including a verified signature whose subject
            // or UPN differs, requires a non-blank challengePassword and continues to the checks
            // below.
            if (ep.AllowCertRenewal)
            {
                var auth = await TryAuthenticateRenewalAsync(outerSigned, ca, template, ct);
                if (auth is not null)
                {
                    // Identity is compared between the signing certificate and the new CSR. The
                    // stored record was already proven equal to the signing certificate byte for
                    // byte.
                    var mismatch = RenewalIdentityMismatch(auth.SignerCert, _caEngine.ParseCsr(pemCsr));
                    if (mismatch is null)
                    {
                        renewalAuthenticated = true;
                        _logger.LogInformation(
                            "SCEP endpoint '{Slug}': authenticated renewal of certificate serial={Serial} for '{Subject}' — challenge not required.",
                            ep.Slug, auth.Serial, auth.SubjectCn ?? "(no CN)");
                    }
                    else
                    {
                        _logger.LogWarning(
                            "SCEP endpoint '{Slug}': request signed by issued certificate serial={Serial} but {Mismatch}; not treating as a renewal, challenge required.",
                            ep.Slug, auth.Serial, mismatch);
                        // The request is still allowed through on a challenge: a mismatched
                        // renewal is treated exactly like a first enrollment.
                        if (string.IsNullOrWhiteSpace(challengePassword))
                            return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "No challengePassword in CSR");
                    }
                }
                else if (string.IsNullOrWhiteSpace(challengePassword))
                {
                    return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "No challengePassword in CSR");
                }
            }
            else if (string.IsNullOrWhiteSpace(challengePassword))
            {
                return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "No challengePassword in CSR");
            }

            // ── Challenge / credential validation ────────────────────────────────
            ScepChallenge? challenge = null;

            // A verified renewal leaves challenge null. That skips the token checks here, the
            // identity check, the bound-request lookup and the consumption update below.
            if (!renewalAuthenticated)
            {
                // Static mode has no stored challenge row, so challenge stays null. The same
                // password is accepted for any number of enrollments and needs no consumption
                // bookkeeping.
                if (ep.ChallengeMode == ScepChallengeMode.Static)
                {
                    // ScepChallengeMode.Static only: a single shared, at-rest-encrypted password.
                    if (string.IsNullOrWhiteSpace(ep.StaticPasswordProtected))
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "Static challenge password not configured");

                    // A decrypt failure here throws into the generic handler and surfaces as
                    // TransientError, not BadChallenge.
                    var storedPass = _fieldEncryptor.Unprotect(ep.StaticPasswordProtected)!;
                    if (storedPass is null || !CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(challengePassword), Encoding.UTF8.GetBytes(storedPass)))
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "Invalid static challenge password");
                }
                else
                {
                    // Token modes: the presented password is a challenge token, looked up by its
                    // SHA-256 hash — never a live secret in the database, only a digest.
                    var hash = ScepTokenHasher.Hash(challengePassword);
                    // The lookup is by hash alone, across all endpoints. Only the endpoint and
                    // template checks below tie a token to this slug.
                    challenge = await _challengeRepo.GetByTokenHashAsync(hash, ct);
                    if (challenge is null)
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "Unknown challenge token");
                    if (challenge.IsRevoked)
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.RevokedChallenge, "Challenge token was revoked");
                    // A MaxTokenUses of zero or less is treated as one use. For example, 0 gives
                    // 1, and a consumed token is then refused.
                    var effectiveMaxUses = ep.MaxTokenUses > 0 ? ep.MaxTokenUses : 1;
                    // With more than one allowed use, ConsumedAt does not block here, and this
                    // method counts no uses. Expiry, revocation and scope still apply.
                    if (effectiveMaxUses == 1 && challenge.ConsumedAt.HasValue)
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.UsedChallenge, "Challenge token already consumed");
                    // Compared in UTC, matching the UtcNow-based ExpiresAt set when a token is
                    // minted.
                    if (challenge.ExpiresAt < DateTime.UtcNow)
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.ExpiredChallenge, "Challenge token expired");
                    // A token without a ScepEndpointId is accepted by any endpoint, provided the
                    // template check below also passes.
                    if (challenge.ScepEndpointId.HasValue && challenge.ScepEndpointId != ep.Id)
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "Challenge token not valid for this endpoint");
                    if (challenge.TemplateId != template.Id)
                        return FailChallenge(slug, requestorIp, ScepEnrollOutcome.BadChallenge, "Challenge token not valid for this template");
                }
            }

            // Only a token challenge can carry an expected identity. Static-mode and renewal
            // requests never reach this check, because challenge is null for them.
            if (challenge?.ExpectedIdentityField is { } identityField && challenge.ExpectedIdentityValue is not null)
            {
                var parsedCsr = _caEngine.ParseCsr(pemCsr);
                var presented = ExtractIdentityValue(parsedCsr, identityField);
                // The comparison ignores case. For example, an expected 'Device01' accepts a CSR
                // CN of 'device01', but a field missing from the CSR gives null, which never
                // equals a non-null expected value.
                if (!string.Equals(presented, challenge.ExpectedIdentityValue, StringComparison.OrdinalIgnoreCase))
                {
                    return FailChallenge(
                        slug,
                        requestorIp,
                        ScepEnrollOutcome.IdentityMismatch,
                        presented is null
                            ? $"CSR does not carry the expected {identityField} '{challenge.ExpectedIdentityValue}' (field not present in the CSR)."
                            : $"CSR does not carry the expected {identityField} '{challenge.ExpectedIdentityValue}' (found '{presented}' instead).");
                }
            }

            // ── Step 2: route the unwrapped CSR through the shared approval pipeline. A challenge
            //    already bound to an enrollment request reports that request's state instead of
            //    submitting a duplicate. ──────────────────────────────────────────
            EnrollmentOutcome.OutcomeStatus outcomeStatus;
            Guid requestId;
            IssuedCertificate? issuedCert = null;
            string? rejectReason = null;

            // A token bound to a request by an earlier use reports that request's state instead of
            // submitting the CSR again. This is how a client resending after a pending reply
            // learns the final result.
            if (challenge?.EnrollmentRequestId is { } existingRequestId)
            {
                var existing = await _requestRepo.GetByIdAsync(existingRequestId, ct);
                // If the bound request no longer exists, or a token with more than one use comes
                // with another CSR (another device), a new one is submitted. Step 3 keeps the old
                // binding, because EnrollmentRequestId is already set.
                if (existing is not null && (ep.MaxTokenUses <= 1 || existing.CsrPem == pemCsr))
                {
                    requestId = existing.Id;
                    switch (existing.Status)
                    {
                        case EnrollmentRequestStatus.Approved when existing.IssuedCertificateSerial is not null:
                            outcomeStatus = EnrollmentOutcome.OutcomeStatus.Issued;
                            // Null if the serial is not on record. Issued with no certificate then
                            // falls through to the TransientError path at the end.
                            issuedCert = await _certRepo.GetBySerialAsync(existing.IssuedCertificateSerial, ct);
                            break;
                        case EnrollmentRequestStatus.Rejected or EnrollmentRequestStatus.Cancelled:
                            outcomeStatus = EnrollmentOutcome.OutcomeStatus.Rejected;
                            // A cancelled request is reported as a rejection. The reviewer's
                            // comment, when present, becomes the reason sent to the client.
                            rejectReason = existing.ReviewComment ?? "Enrollment request was rejected.";
                            break;
                        default:
                            // Any other status, including Approved with no serial recorded yet, is
                            // answered as pending, so the client keeps polling.
                            outcomeStatus = EnrollmentOutcome.OutcomeStatus.PendingApproval;
                            break;
                    }
                }
                else
                {
                    (outcomeStatus, requestId, issuedCert, rejectReason) =
                        await SubmitNewEnrollmentAsync(template, pemCsr, challenge, requestorIp, ep, ca, ct);
                }
            }
            else
            {
                (outcomeStatus, requestId, issuedCert, rejectReason) =
                    await SubmitNewEnrollmentAsync(template, pemCsr, challenge, requestorIp, ep, ca, ct);
            }

            // ── Step 3: apply the challenge's consumption semantics. Skipped for the
            //    renewal fast-path, which is authenticated by the cert signature rather than
            //    a challenge token. ──
            if (challenge is not null)
            {
                // The challenge row is written only when something changed, so repeated pending
                // polls cause no update.
                var consumptionApplied = false;
                // The first use binds the token to its request; later uses never rebind it.
                if (challenge.EnrollmentRequestId is null)
                {
                    challenge.EnrollmentRequestId = requestId;
                    consumptionApplied = true;
                }

                // ConsumedAt is set only once, on the first issued outcome. A pending or rejected
                // outcome leaves the token unconsumed, so a single-use token can still be used to
                // poll.
                if (outcomeStatus == EnrollmentOutcome.OutcomeStatus.Issued && challenge.ConsumedAt is null)
                {
                    challenge.ConsumedAt = DateTime.UtcNow;
                    challenge.IssuedCertificateSerial = issuedCert?.SerialNumber;
                    consumptionApplied = true;
                }

                if (consumptionApplied)
                    await _challengeRepo.UpdateAsync(challenge, ct);
            }

            // ── Step 4: build the SCEP response, signed with the CA key. ────────
            if (outcomeStatus == EnrollmentOutcome.OutcomeStatus.Issued && issuedCert is not null)
            {
                // Signed with the CA key. It carries the issued PEM and the transaction context
                // captured before validation, so the client can match the reply to its request.
                var responseBytes = await _caEngine.BuildScepSuccessResponseAsync(
                    ca, pemCsr, issuedCert.CertificatePem, signerCertDer, scepCtx, ct);
                _logger.LogInformation(
                    "SCEP PKIOperation: issued {Serial} (challenge {ChallengeId}) for endpoint '{Slug}'",
                    issuedCert.SerialNumber, challenge?.Id.ToString() ?? "static", slug);
                return new ScepEnrollResult(ScepEnrollOutcome.Issued, responseBytes, null);
            }

            if (outcomeStatus == EnrollmentOutcome.OutcomeStatus.PendingApproval)
            {
                // A pending reply carries no certificate. The client resends with the same token,
                // and the bound-request lookup answers that resend.
                var pendingBytes = await _caEngine.BuildScepPendingResponseAsync(ca, scepCtx, ct);
                _logger.LogInformation(
                    "SCEP PKIOperation: pending approval (challenge {ChallengeId}), endpoint '{Slug}'",
                    challenge?.Id.ToString() ?? "static", slug);
                return new ScepEnrollResult(ScepEnrollOutcome.Pending, pendingBytes, null);
            }

            if (outcomeStatus == EnrollmentOutcome.OutcomeStatus.Rejected)
            {
                // The fallback reason applies when the pipeline rejected the request without
                // giving one.
                var reason = rejectReason ?? "Request denied by an AutoReject approval rule.";
                _logger.LogInformation(
                    "SCEP PKIOperation: rejected (challenge {ChallengeId}), endpoint '{Slug}': {Reason}",
                    challenge?.Id.ToString() ?? "static", slug, reason);
                return Fail(ScepEnrollOutcome.Rejected, reason);
            }

            // Reached for any status not handled above, and for Issued with no certificate record.
            _logger.LogWarning(
                "SCEP PKIOperation: enrollment failed status={Status} challenge={ChallengeId}",
                outcomeStatus, challenge?.Id.ToString() ?? "static");
            return Fail(ScepEnrollOutcome.TransientError, $"Enrollment failed: {outcomeStatus}");
        }
        catch (ScepProvisioningException ex)
        {
            // AD object provisioning failed (domain unreachable, naming constraint, container denied).
            // A clean reject — the device retries.
            _logger.LogWarning(ex, "SCEP PKIOperation: AD object provisioning failed for endpoint '{Slug}': {Reason}",
                slug, ex.Message);
            // This handler must stay ahead of the broad Exception filter below. Otherwise a
            // provisioning failure would be reported as TransientError instead of
            // ProvisioningFailed.
            return Fail(ScepEnrollOutcome.ProvisioningFailed, ex.Message);
        }
        catch (Exception ex) when (ex is CaOperationException or CsrValidationException)
        {
            // CA and CSR validation errors become Rejected, with their message as the reason, not
            // TransientError. Only the message is logged, not the stack.
            _logger.LogWarning("SCEP PKIOperation: request rejected for endpoint '{Slug}': {Reason}", slug, ex.Message);
            return Fail(ScepEnrollOutcome.Rejected, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter excludes cancellation, which therefore reaches the caller. Everything
            // else becomes TransientError carrying the exception message.
            _logger.LogError(ex, "SCEP PKIOperation: unexpected error for endpoint '{Slug}'", slug);
            return Fail(ScepEnrollOutcome.TransientError, ex.Message);
        }
    }

    /// <summary>
    /// Submits the CSR together with any provisioning result, tags the issued certificate with the
    /// endpoint and the directory object, and withdraws the object for any outcome that is not
    /// issued. It returns the pipeline's status, request id, certificate and reason unchanged.
    /// </summary>
    private async Task<(EnrollmentOutcome.OutcomeStatus Status, Guid RequestId, IssuedCertificate? Certificate, string? Reason)> SubmitNewEnrollmentAsync(
        CertificateTemplate template,
        string csrPem,
        ScepChallenge? challenge,
        string? requestorIp,
        ScepEndpoint ep,
        CertificateAuthority ca,
        CancellationToken ct)
    {
        var metadata = new Dictionary<string, string>();
        // The challenge's device hint is the only metadata. Renewal and static-mode requests
        // submit an empty dictionary.
        if (challenge?.DeviceHint is { } dh) metadata["deviceHint"] = dh;

        // Provision (or locate) the AD object for this CSR BEFORE signing, so the certificate names an
        // object that exists. A failure here is a clean per-message reject (ScepProvisioningException).
        var provision = ScepProvisionResult.None;
        // Skipped when provisioning is not registered or the endpoint is in Prestage mode. In that
        // case provision stays ScepProvisionResult.None, and no rollback can occur later.
        if (_adProvisioning is not null && ep.AdProvisioningMode != ScepAdProvisioningMode.Prestage)
        {
            var csr = _caEngine.ParseCsr(csrPem);
            // Runs before EnrollAsync. A ScepProvisioningException thrown here propagates to
            // ProcessEnrollAsync, whose handler returns ProvisioningFailed, and nothing is
            // submitted.
            provision = await _adProvisioning.ProvisionAsync(ep, csr, ct);
        }

        // An endpoint that pins an issuing CA (EnforceApprovalRules == false) pins this request to
        // its resolved issuing CA via OverrideCaId and is auto-issued. When EnforceApprovalRules is
        // true the endpoint defers to the template/CA approval routing, so OverrideCaId stays null.
        var submission = new EnrollmentSubmission
        {
            TemplateId = template.Id,
            CsrPem = csrPem,
            RequestedBy = $"scep:{requestorIp ?? "unknown"}",
            RequestorIpAddress = requestorIp,
            Protocol = EnrollmentProtocol.Scep,
            Metadata = metadata,
            AdSecurityIdentifier = provision.ObjectSid,
            AdUserPrincipalName = provision.UserPrincipalName,
            PreserveRequestedSubject = provision.PreserveSubject,
            OverrideCaId = ep.EnforceApprovalRules ? null : ca.Id,
        };
        // autoIssue is true exactly when OverrideCaId is set, since both follow
        // !EnforceApprovalRules. Without rule enforcement, the request is pinned to whichever CA
        // was resolved, whether that is the endpoint's, the template's or the active one.
        EnrollmentOutcome outcome;
        try
        {
            outcome = await _enrollmentService.EnrollAsync(
                submission, autoIssue: !ep.EnforceApprovalRules, ct);
        }
        catch
        {
            await RollbackProvisionedObjectAsync(provision, ct);
            throw;
        }

        // The certificate sits two levels down on the outcome. Either level may be null when the
        // request was not issued.
        var cert = outcome.Certificate?.Certificate;
        // Set only in memory here; the UpdateAsync below persists it together with any
        // directory-object fields.
        if (cert is not null) cert.ScepEndpointId = ep.Id;

        // The certificate records which AD object it was issued for. An object provisioned for a
        // request that did not end in an issued certificate is withdrawn again.
        if (provision.ObjectDn is not null)
        {
            // An Issued status with no certificate also counts as not issued, so the provisioned
            // object is rolled back.
            if (outcome.Status == EnrollmentOutcome.OutcomeStatus.Issued && cert is not null)
            {
                cert.AdProvisionedObjectDn = provision.ObjectDn;
                cert.AdProvisionedDomainId = provision.DomainId;
            }
            else
            {
                await RollbackProvisionedObjectAsync(provision, ct);
            }
        }

        // One write covers both the endpoint tag and the directory-object fields. Nothing is
        // written when no certificate came back.
        if (cert is not null)
            await _certRepo.UpdateAsync(cert, ct);

        // The pipeline's reason is passed through unchanged; ProcessEnrollAsync supplies a default
        // only for a rejection that has none.
        return (outcome.Status, outcome.RequestId, cert, outcome.Reason);
    }

    /// <summary>
    /// Withdraws a directory object the request ultimately did not use. A failure here is logged
    /// and contained rather than allowed to turn a rejected enrolment into a crashed one.
    /// </summary>
    private async Task RollbackProvisionedObjectAsync(ScepProvisionResult provision, CancellationToken ct)
    {
        // A result without an object DN or a domain id cannot be targeted and is left as it is,
        // without logging.
        if (_adProvisioning is null || provision.ObjectDn is null || provision.DomainId is null) return;
        try
        {
            // Any failure here, cancellation included, is caught and logged below, so the caller
            // always receives the original enrollment outcome.
            await _adProvisioning.DeleteOrphanAsync(provision.DomainId.Value, provision.ObjectDn, ct);
            _logger.LogInformation(
                "Rolled back orphan AD object '{Dn}' after a non-issued enrolment.", provision.ObjectDn);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not roll back orphan AD object '{Dn}' after a non-issued enrolment; the reaper will retry.",
                provision.ObjectDn);
        }
    }

    // ── PKIOperation plumbing ──────────────────────────────────────────────────

    private static ScepResponseContext ExtractScepResponseContext(CmsSignedData outerSigned)
    {
        // Only the first signer is read. A message with no signers or no signed attributes yields
        // an empty context rather than a failure.
        var signerInfo = outerSigned.GetSignerInfos().GetSigners().Cast<SignerInformation>().FirstOrDefault();
        var signedAttrs = signerInfo?.SignedAttributes;
        if (signedAttrs is null)
            return new ScepResponseContext(null, null);

        string? transactionId = null;
        var tidAttr = signedAttrs[OidScepTransactionId];
        // The null-conditional comparison makes a missing attribute evaluate null > 0, which is
        // false, so no separate null check is needed.
        if (tidAttr?.AttrValues.Count > 0)
        {
            // Only these three string types are read. Any other ASN.1 type leaves the transaction
            // id null instead of failing the request.
            transactionId = tidAttr.AttrValues[0] switch
            {
                DerPrintableString ps => ps.GetString(),
                DerUtf8String us => us.GetString(),
                DerIA5String ia => ia.GetString(),
                _ => null,
            };
        }

        byte[]? senderNonce = null;
        var nonceAttr = signedAttrs[OidScepSenderNonce];
        // The type pattern both checks and casts; an attribute holding any other type leaves the
        // nonce null.
        if (nonceAttr?.AttrValues.Count > 0 && nonceAttr.AttrValues[0] is Asn1OctetString os)
            senderNonce = os.GetOctets();

        return new ScepResponseContext(transactionId, senderNonce);
    }

    // Locate the SCEP request signer's own certificate inside the SignedData's `certificates` SET and
    // return its DER encoding, so the response can reference the signer's issuerAndSerialNumber.
    // Returns null if the certificates set is absent or doesn't carry the signer cert.
    private static byte[]? ExtractRequestSignerCertDer(CmsSignedData outerSigned)
    {
        var firstSigner = outerSigned.GetSignerInfos().GetSigners().Cast<SignerInformation>().FirstOrDefault();
        if (firstSigner is null) return null;
        // Matches the embedded certificates against the first signer's SignerID, the same signer
        // whose attributes were read above.
        var matches = outerSigned.GetCertificates().EnumerateMatches(firstSigner.SignerID);
        var cert = matches.Cast<X509Certificate>().FirstOrDefault();
        return cert?.GetEncoded();
    }

    /// <summary>
    /// Serial is the upper-case hex string used for the repository lookup. Serial and SubjectCn are
    /// used only in log messages.
    /// </summary>
    private sealed record RenewalAuthentication(X509Certificate SignerCert, string Serial, string? SubjectCn);

    /// <summary>
    /// Recognises a RENEWAL: is the PKIOperation signed by a currently valid, active certificate
    /// this CA itself issued? If so the signing certificate plays the challenge's role. Returns null
    /// unless every condition holds; the caller then falls through to the challenge path.
    /// </summary>
    private async Task<RenewalAuthentication?> TryAuthenticateRenewalAsync(
        CmsSignedData outerSigned, CertificateAuthority ca, CertificateTemplate template, CancellationToken ct)
    {
        // Uses the same first-signer rule as the other extractors, so every check concerns the one
        // signer whose attributes the reply echoes.
        var si = outerSigned.GetSignerInfos().GetSigners().Cast<SignerInformation>().FirstOrDefault();
        if (si is null) return null;
        var signerCert = outerSigned.GetCertificates().EnumerateMatches(si.SignerID).Cast<X509Certificate>().FirstOrDefault();
        if (signerCert is null) return null;
        // Reject self-signed certs outright (cheap): such a cert can never have been issued by this CA.
        if (signerCert.IssuerDN.Equivalent(signerCert.SubjectDN)) return null;

        // Cryptographic gate: the request must be signed by the certificate's key. If verification
        // throws or fails, treat it as unauthenticated.
        try { if (!si.Verify(signerCert)) return null; } catch { return null; }

        // For example, a serial of 255 becomes 'FF'. ToString(16) adds no leading zeros, so the
        // lookup finds only serials stored in the same form.
        var serial = signerCert.SerialNumber.ToString(16).ToUpperInvariant();
        var cert = await _certRepo.GetBySerialAsync(serial, ct);
        if (cert is null) return null; // serial not one this CA issued
        // Only a live issuance is renewable this way; anything else re-enrolls through the normal
        // challenge/approval flow.
        if (cert.Status != CertificateStatus.Active) return null;
        // Only a certificate this endpoint's CA issued for its template renews here.
        if (cert.CertificateAuthorityId != ca.Id || cert.TemplateId != template.Id) return null;
        // The presented certificate must be exactly the one on record for that serial, not merely
        // one that carries the same serial number.
        if (!MatchesStoredCertificate(signerCert, cert.CertificatePem)) return null;
        // Enforce validity at renewal time even if the stored Status is stale.
        var now = DateTime.UtcNow;
        // Both bounds come from the presented certificate, which at this point is known to equal
        // the stored one byte for byte.
        if (signerCert.NotBefore > now || signerCert.NotAfter < now) return null;

        // The CN is taken from the signer's subject string and used only for logging the renewal.
        return new RenewalAuthentication(signerCert, serial, ExtractCn(signerCert.SubjectDN.ToString()));
    }

    // Compares the DER encoding of the presented certificate with the stored issued certificate.
    private static bool MatchesStoredCertificate(X509Certificate presented, string? storedPem)
    {
        // A record with no stored PEM can never be matched, so its holder must enroll through the
        // challenge path.
        if (string.IsNullOrWhiteSpace(storedPem)) return false;
        try
        {
            using var stored = X509Certificate2.CreateFromPem(storedPem.AsSpan());
            // FixedTimeEquals returns false whenever the lengths differ, so certificates of
            // different sizes never match.
            return CryptographicOperations.FixedTimeEquals(stored.RawData, presented.GetEncoded());
        }
        catch
        {
            // A stored PEM that fails to parse counts as a mismatch, never as an exception.
            return false;
        }
    }

    /// <summary>
    /// A renewal must re-assert the SAME subject CN and the SAME UPN. Returns a short description of
    /// the mismatch, or null when the identity is consistent.
    /// </summary>
    private static string? RenewalIdentityMismatch(X509Certificate oldCert, ParsedCsr newCsr)
    {
        // CNs are compared ignoring case, and two missing CNs count as equal. For example, an old
        // 'CN=Laptop7' and a new 'cn=laptop7' both yield a matching 'laptop7'.
        var oldCn = ExtractCn(oldCert.SubjectDN.ToString());
        var newCn = ExtractCn(newCsr.SubjectDn);
        if (!string.Equals(oldCn, newCn, StringComparison.OrdinalIgnoreCase))
            return $"the renewal subject CN '{newCn ?? "(none)"}' does not match the certificate's '{oldCn ?? "(none)"}'";

        var oldUpn = ExtractUpnFromCert(oldCert);
        // Only the first UPN SAN in the CSR is compared. A certificate and a CSR that both lack a
        // UPN pass, because null equals null.
        var newUpn = newCsr.SubjectAlternativeNames
            .FirstOrDefault(s => s.Type == SanType.Upn)?.Value;
        if (!string.Equals(oldUpn, newUpn, StringComparison.OrdinalIgnoreCase))
            return $"the renewal UPN SAN '{newUpn ?? "(none)"}' does not match the certificate's '{oldUpn ?? "(none)"}'";

        return null;
    }

    private static string? ExtractUpnFromCert(X509Certificate cert)
    {
        // GetExtensionValue returns the extension's wrapped octets, which FromExtensionValue
        // unwraps into the GeneralNames structure.
        var extBytes = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
        if (extBytes is null) return null;
        try
        {
            var asn1 = X509ExtensionUtilities.FromExtensionValue(extBytes);
            var gns = GeneralNames.GetInstance(asn1);
            foreach (var name in gns.GetNames())
            {
                // Tag 0 is otherName in GeneralName. DNS, email and other name forms are skipped.
                if (name.TagNo == 0)
                {
                    // An otherName is a sequence of a type id and an explicitly tagged value. Any
                    // other shape throws a cast exception, which the catch below turns into null.
                    var otherName = (Asn1Sequence)name.Name;
                    var typeId = (DerObjectIdentifier)otherName[0];
                    if (typeId.Id == OidMicrosoftUpn)
                        return ((IAsn1String)((Asn1TaggedObject)otherName[1]).GetExplicitBaseObject()).GetString();
                }
            }
        }
        catch { /* malformed SAN — fall through to null */ }
        return null;
    }

    private static string? ExtractChallengePassword(Pkcs10CertificationRequest pkcs10)
    {
        // A CSR with no attribute set yields null, which the caller treats as a missing challenge.
        var attrs = pkcs10.GetCertificationRequestInfo().Attributes;
        if (attrs is null) return null;
        foreach (var encodable in attrs)
        {
            var attr = AttributePkcs.GetInstance(encodable);
            if (attr.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtChallengePassword))
            {
                var values = attr.AttrValues;
                // The first challengePassword attribute that has values decides the result. If its
                // value is not one of the three string types, null is returned at once and later
                // attributes are not examined.
                if (values.Count > 0)
                    return values[0] switch
                    {
                        DerUtf8String u => u.GetString(),
                        DerPrintableString p => p.GetString(),
                        DerIA5String ia => ia.GetString(),
                        _ => null,
                    };
            }
        }
        return null;
    }

    /// <summary>
    /// Each SAN field takes the first entry of its type, and any field not listed yields null. A
    /// null always fails the caller's comparison against the expected value.
    /// </summary>
    private static string? ExtractIdentityValue(ParsedCsr parsedCsr, ScepIdentityField field) =>
        field switch
        {
            ScepIdentityField.Upn => parsedCsr.SubjectAlternativeNames.FirstOrDefault(s => s.Type == SanType.Upn)?.Value,
            ScepIdentityField.DnsName => parsedCsr.SubjectAlternativeNames.FirstOrDefault(s => s.Type == SanType.DnsName)?.Value,
            ScepIdentityField.Rfc822Name => parsedCsr.SubjectAlternativeNames.FirstOrDefault(s => s.Type == SanType.Rfc822Name)?.Value,
            ScepIdentityField.Cn => ExtractCn(parsedCsr.SubjectDn),
            _ => null
        };

    private static string? ExtractCn(string subjectDn)
    {
        if (string.IsNullOrWhiteSpace(subjectDn)) return null;
        // For example, 'CN=Host1, O=Org' yields 'Host1'. The first component starting with CN=
        // wins, and the split is on every comma.
        foreach (var component in subjectDn.Split(','))
        {
            var trimmed = component.Trim();
            if (!trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) continue;
            // The text after 'CN=' is trimmed. A bare 'CN=' yields an empty string, not null, and
            // an empty string does not equal a null CN from the other side.
            return trimmed[3..].Trim();
        }
        return null;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static ScepEnrollResult Fail(ScepEnrollOutcome outcome, string description) =>
        new(outcome, null, description);

    /// <summary>
    /// Same result shape as Fail, but it also logs a warning with the endpoint, client IP, outcome
    /// and reason. Every authentication rejection goes through it, so all such refusals are
    /// recorded.
    /// </summary>
    private ScepEnrollResult FailChallenge(string slug, string? requestorIp, ScepEnrollOutcome outcome, string reason)
    {
        _logger.LogWarning(
            "SCEP PKIOperation rejected: endpoint '{Slug}' RemoteIP={RemoteIp} outcome={Outcome} reason='{Reason}'",
            slug, requestorIp ?? "unknown", outcome, reason);
        return new ScepEnrollResult(outcome, null, reason);
    }
}
