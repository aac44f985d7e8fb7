/*
 * Holds the pure rules of the call-home protocol. It reads siteId and entitlements from a JWT
 * payload, folds them into a CallHomeAuthorization, maps server status and error strings to
 * CallHomeVerdict values, and decides what a cached authorization allows offline. ReadSiteId and
 * ReadEntitlements produce the inputs for WithSite and WithEntitlements, which return copies
 * instead of changing the authorization passed in. EvaluateCached maps the stored status through
 * VerdictFromStatus and then applies the tolerance window. Every method depends only on its
 * arguments, with the current time passed in as now.
 */
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// Pure decision + parsing helpers for the call-home license protocol.
/// Kept dependency-free (no HTTP, no crypto) so the security-critical cache/verdict
/// rules can be unit-tested without a live server or key material.
/// </summary>
public static class CallHome
{
    /// <summary>
    /// Default offline-tolerance window (days past the authoritative expiry) used
    /// before a cached authorization stops being honoured.
    /// </summary>
    public const int DefaultToleranceDays = 30;

    // ----- entitlements ------------------------------------------------------

    /// <summary>
    /// Overlay the server's per-capability caps onto an authorization. A positive
    /// entitlement count overrides the existing value for that capability; a
    /// missing/zero count keeps it.
    ///
    /// TeldaBex understands two capability names: <c>maxCertificates</c> and
    /// <c>maxDeploymentTargets</c>.
    /// </summary>
    public static CallHomeAuthorization WithEntitlements(
        CallHomeAuthorization auth, IReadOnlyDictionary<string, int>? entitlements)
    {
        // A null map returns the same instance, while any non-null map, even an empty one, yields
        // a copy.
        if (entitlements is null) return auth;

        // Cap scans in enumeration order and matches names case-insensitively whatever comparer
        // the dictionary uses. The first positive value wins, and zero or negative values are
        // passed over. Example: {"MAXCERTIFICATES": 50} sets 50, while {"maxCertificates": 0}
        // keeps the current cap.
        int? Cap(string key)
        {
            foreach (var kv in entitlements!)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Value > 0)
                    return kv.Value;
            return null;
        }

        // with { } makes a shallow copy, so the caller's auth is left unchanged.
        return auth with
        {
            MaxCertificates      = Cap("maxCertificates")      ?? auth.MaxCertificates,
            MaxDeploymentTargets = Cap("maxDeploymentTargets") ?? auth.MaxDeploymentTargets,
        };
    }

    /// <summary>
    /// Carry the server-resolved site id into the authorization. A blank site id
    /// leaves the authorization unchanged.
    /// </summary>
    public static CallHomeAuthorization WithSite(CallHomeAuthorization auth, string? siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return auth;
        // The id is trimmed before it is stored, so "  site-7 " becomes "site-7".
        return auth with { SiteId = siteId.Trim() };
    }

    /// <summary>
    /// Read the siteId claim out of the call-home JWT payload.
    /// Returns null when absent or unreadable.
    /// </summary>
    public static string? ReadSiteId(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        try
        {
            // The payload segment is decoded inline with the same base64url padding rule the
            // validators use.
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4) { case 2: b64 += "=="; break; case 3: b64 += "="; break; }
            using var doc = JsonDocument.Parse(
                Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            // A siteId that is a number, boolean or JSON null gives null, since only a string
            // value is returned. A non-object root makes TryGetProperty throw, and the catch below
            // turns that into null.
            return doc.RootElement.TryGetProperty("siteId", out var s) &&
                   s.ValueKind == JsonValueKind.String
                ? s.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Read the capability entitlements out of the call-home JWT payload.
    /// Returns null when the claim is absent or the token is unreadable.
    /// </summary>
    public static IReadOnlyDictionary<string, int>? ReadEntitlements(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4) { case 2: b64 += "=="; break; case 3: b64 += "="; break; }
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            using var doc = JsonDocument.Parse(json);
            // An absent or non-object claim gives null, but an empty object gives an empty
            // dictionary, so "no claim" and "no caps" stay distinct.
            if (!doc.RootElement.TryGetProperty("entitlements", out var ent) ||
                ent.ValueKind != JsonValueKind.Object) return null;
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Non-number values are skipped before TryGetInt32, which throws on other kinds.
            // Numbers outside the int range are dropped.
            foreach (var prop in ent.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var cap))
                    dict[prop.Name] = cap;
            return dict;
        }
        catch { return null; }
    }

    // ----- verdicts ----------------------------------------------------------

    /// <summary>
    /// Map the server's lifecycle <c>status</c> string to a verdict. Unknown values
    /// map to <see cref="CallHomeVerdict.None"/>.
    /// </summary>
    public static CallHomeVerdict VerdictFromStatus(string? status) =>
        (status?.Trim().ToLowerInvariant()) switch
        {
            "active" => CallHomeVerdict.Active,
            "revoked" => CallHomeVerdict.Revoked,
            "suspended" => CallHomeVerdict.Suspended,
            "overdue" => CallHomeVerdict.Overdue,
            _ => CallHomeVerdict.None,
        };

    /// <summary>
    /// Map the server's stable error code to a denial verdict.
    /// Unknown codes map to None.
    /// </summary>
    public static CallHomeVerdict VerdictFromError(string? error) =>
        (error?.Trim().ToLowerInvariant()) switch
        {
            "revoked" => CallHomeVerdict.Revoked,
            "suspended" => CallHomeVerdict.Suspended,
            "site_mismatch" => CallHomeVerdict.Revoked,   // site binding violated — fail closed
            "seat_limit" => CallHomeVerdict.Revoked,   // seat cap exceeded — fail closed
            _ => CallHomeVerdict.None,
        };

    // ----- cache-tolerance policy (the security-critical core) ---------------

    /// <summary>
    /// Decide what a CACHED authorization means RIGHT NOW, with no network call.
    ///
    ///   • A revoked or suspended cached status is never honoured.
    ///   • Otherwise the grant is bounded by <c>licenseExpiresAt + toleranceDays</c>.
    ///     Once NOW is past that window, the verdict is Overdue.
    ///
    /// Pure function: fully unit-testable with arbitrary inputs.
    /// </summary>
    /// <param name="cachedVerdictIsServerIssued">Is there a prior authorization at all?</param>
    /// <param name="cachedVerdictCode">Status recorded at the last call-home.</param>
    /// <param name="licenseExpiresAt">
    /// Authoritative expiry — UTC expiry of the cached authorization.
    /// </param>
    /// <param name="lastCheckUtc">When the authorization was last fetched.</param>
    /// <param name="installedAt">When the agent was installed.</param>
    /// <param name="toleranceDays">
    /// The offline tolerance, in days; zero or less selects <see cref="DefaultToleranceDays"/>.
    /// </param>
    /// <param name="nowUtc">"Now" in UTC (injectable for tests).</param>
    public static CallHomeAuthorization EvaluateCached(
        bool cachedVerdictIsServerIssued,
        string? cachedVerdictCode,
        DateTime? licenseExpiresAt,
        DateTime? lastCheckUtc,
        DateTime installedAt,
        int toleranceDays,
        DateTime nowUtc)
    {
        // Having no cached grant is checked first, so every other argument is ignored in that
        // case.
        if (!cachedVerdictIsServerIssued)
            return new CallHomeAuthorization(CallHomeVerdict.NotActivated);

        // The stored status is mapped once here, and the same verdict is either refused outright
        // or handed back at the end.
        var verdict = VerdictFromStatus(cachedVerdictCode);

        // Hard-revoked grant ⇒ never act, regardless of tolerance/offline status.
        if (verdict is CallHomeVerdict.Revoked or CallHomeVerdict.Suspended)
            return new CallHomeAuthorization(verdict);

        // A toleranceDays of 0 or less selects DefaultToleranceDays, so 0 means 30 days of grace,
        // not none.
        var tolerance = TimeSpan.FromDays(toleranceDays <= 0
            ? DefaultToleranceDays : toleranceDays);

        // This branch returns None whatever the cached status was, Active included.
        if (licenseExpiresAt is null)
        {
            // No declared expiry: no tolerance window can be applied.
            return new CallHomeAuthorization(
                CallHomeVerdict.None,
                AuthoritativeExpiresAt: null);
        }

        // Lapsed beyond tolerance.
        if (nowUtc > licenseExpiresAt.Value + tolerance)
            return new CallHomeAuthorization(CallHomeVerdict.Overdue);

        // Cached authorization still inside the tolerance window. Honour it offline.
        return new CallHomeAuthorization(
            verdict,
            AuthoritativeExpiresAt: licenseExpiresAt);
    }
}
