/*
 * Decides whether the product runs as Pro or Free from an installed signed key and the latest
 * call-home authorization. InstallKeyAsync validates a key and stores the raw key and its payload,
 * ValidateAsync re-checks the stored key, and the ApplyCallHomeAsync overloads replace the
 * authorization. GetConstraints drops to Free on a non-valid verdict; otherwise call-home values
 * override the payload before expiry and grace are checked. ResetToFreeAsync clears all three
 * pieces of state.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// License service backed by an offline-validated signed license key with optional call-home attestation
/// (<see cref="ApplyCallHomeAsync(CallHomeAuthorization,CancellationToken)"/>). Revoked, suspended, overdue or
/// not-activated authorizations fall back to the Free edition.
/// </summary>
public sealed class ProLicenseService : ILicenseService
{
    /// <summary>
    /// Grace period for an expired key before falling back to Free. 30 days by default.
    /// </summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    private readonly ILogger<ProLicenseService> _logger;
    /// <summary>
    /// Kept so ValidateAsync can re-run the key checks later; null means no key is installed.
    /// </summary>
    private volatile string? _rawKey;
    private volatile LicensePayload? _offlinePayload;
    /// <summary>
    /// Set to None whenever a caller passes null, so it is never null.
    /// </summary>
    private volatile CallHomeAuthorization _authorization = CallHomeAuthorization.None;

    public ProLicenseService(ILogger<ProLicenseService> logger)
    {
        _logger = logger;
    }

    public LicenseConstraints GetConstraints()
    {
        // Read once into a local so the value checked for null is the one evaluated; with no
        // payload the result is Free whatever the authorization says.
        var payload = _offlinePayload;
        if (payload is null)
            return LicenseConstraints.Free;

        return EvaluatePayload(payload, _authorization, DateTime.UtcNow);
    }

    public Task ApplyCallHomeAsync(CallHomeVerdict verdict, CancellationToken ct = default)
    {
        // Carries only the verdict, so expiry, limits and site come from the payload.
        _authorization = new CallHomeAuthorization(verdict, null, null, null, null);
        return Task.CompletedTask;
    }

    public Task ApplyCallHomeAsync(CallHomeAuthorization authorization, CancellationToken ct = default)
    {
        _authorization = authorization ?? CallHomeAuthorization.None;
        return Task.CompletedTask;
    }

    public Task<LicenseConstraints> ValidateAsync(CancellationToken ct = default)
    {
        var rawKey = _rawKey;
        if (rawKey is not null)
        {
            try
            {
                // Only the payload is refreshed; the authorization is kept, so a Revoked verdict
                // still applies.
                _offlinePayload = LicenseJwtValidator.Validate(rawKey);
            }
            catch (LicenseException ex)
            {
                // The raw key is kept, so a later ValidateAsync retries it.
                _logger.LogWarning(
                    "Re-validation of Syvanex TeldaBex license key failed ({Reason}). Reverting to Free edition.",
                    ex.Message);
                _offlinePayload = null;
            }
        }

        return Task.FromResult(GetConstraints());
    }

    public Task ResetToFreeAsync(CancellationToken ct = default)
    {
        _rawKey = null;
        _offlinePayload = null;
        _authorization = CallHomeAuthorization.None;
        _logger.LogInformation("Syvanex TeldaBex license key removed. Running in Free edition.");
        return Task.CompletedTask;
    }

    public Task InstallKeyAsync(string licenseKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);

        // Validated before any field changes, so a rejected key throws and leaves the previous
        // license in place.
        var payload = LicenseJwtValidator.Validate(licenseKey);
        _rawKey = licenseKey;
        _offlinePayload = payload;

        // A new install starts as Valid with no overrides, dropping any earlier verdict such as
        // Revoked until the next call-home result is applied.
        _authorization = new CallHomeAuthorization(
            CallHomeVerdict.Valid,
            AuthoritativeExpiresAt: null,
            MaxCertificates: null,
            MaxDeploymentTargets: null,
            null);

        var constraints = GetConstraints();
        _logger.LogInformation(
            "Syvanex TeldaBex Pro license installed. LicensedTo={LicensedTo} ExpiresAt={ExpiresAt:u} Status={Status}",
            constraints.LicensedTo, constraints.ExpiresAt, constraints.Status);

        return Task.CompletedTask;
    }

    /// <summary>For tests — evaluates a raw license key against the current UTC time.</summary>
    internal static LicenseConstraints Evaluate(string rawKey) => Evaluate(rawKey, DateTime.UtcNow);

    internal static LicenseConstraints Evaluate(string rawKey, DateTime now)
    {
        var payload = LicenseJwtValidator.Validate(rawKey);
        // Uses the payload alone, with no call-home verdict or overrides.
        return EvaluatePayload(payload, now);
    }

    /// <summary>Evaluates a structurally valid (signature/type/claim-checked) payload and call-home authorization against a moment.</summary>
    internal static LicenseConstraints EvaluatePayload(LicensePayload payload, CallHomeAuthorization authorization, DateTime now)
    {
        switch (authorization.Verdict)
        {
            case CallHomeVerdict.Revoked:
                return LicenseConstraints.Free with { Status = LicenseStatus.Revoked };
            case CallHomeVerdict.Suspended:
                return LicenseConstraints.Free with { Status = LicenseStatus.Suspended };
            case CallHomeVerdict.Overdue:
                return LicenseConstraints.Free with { Status = LicenseStatus.CallHomeOverdue };
            case CallHomeVerdict.NotActivated:
                // Unlike the other fallbacks, keeps the licensee, expiry and site so they can
                // still be shown while activation is pending.
                return LicenseConstraints.Free with
                {
                    Status = LicenseStatus.ActivationRequired,
                    LicensedTo = payload.LicensedTo,
                    LicenseeEmail = payload.LicenseeEmail,
                    ExpiresAt = payload.ExpiresAt,
                    BoundSiteId = payload.BoundSiteId,
                };
        }

        // Call-home values win for expiry and limits, but the key's own site binding wins over the
        // one from call-home.
        var authoritativeExpiry = authorization.AuthoritativeExpiresAt ?? payload.ExpiresAt;
        var merged = payload with
        {
            ExpiresAt = authoritativeExpiry,
            MaxCertificates = authorization.MaxCertificates ?? payload.MaxCertificates,
            MaxDeploymentTargets = authorization.MaxDeploymentTargets ?? payload.MaxDeploymentTargets,
            BoundSiteId = payload.BoundSiteId ?? authorization.SiteId,
        };
        return EvaluatePayload(merged, now);
    }

    internal static LicenseConstraints EvaluatePayload(LicensePayload payload, DateTime now)
    {
        var expiresAt = payload.ExpiresAt;
        var status = LicenseStatus.Valid;
        int? daysRemaining = null;

        // Strict comparison, so at the exact expiry moment the status is still Valid.
        if (now > expiresAt)
        {
            var overAge = now - expiresAt;
            // Example: 10.5 days past expiry gives GracePeriod with Ceiling(19.5) = 20 days left;
            // exactly 30 days past is still grace with 0 days, and anything later is Expired on
            // Free limits.
            if (overAge > GracePeriod)
            {
                return LicenseConstraints.Free with { Status = LicenseStatus.Expired };
            }

            status = LicenseStatus.GracePeriod;
            daysRemaining = (int)Math.Ceiling((GracePeriod - overAge).TotalDays);
        }

        // The payload's limits, site and API flag carry through during grace as well; the
        // int.MaxValue and true arguments are the same for every Pro result.
        return new LicenseConstraints(
            "Pro",
            status,
            int.MaxValue,
            true,
            true,
            expiresAt,
            daysRemaining,
            payload.LicensedTo,
            payload.LicenseeEmail,
            payload.MaxCertificates,
            payload.MaxDeploymentTargets,
            payload.BoundSiteId,
            payload.ApiEnabled,
            int.MaxValue,
            int.MaxValue,
            int.MaxValue);
    }
}
