using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Signs in to an Ivanti Connect Secure appliance through its REST API and leaves the
/// connection carrying an API key, ready for the deployment and discovery callers.
///
/// <para>The flow:</para>
/// <list type="number">
/// <item>Send the candidate <c>{"realm":"…"}</c> with HTTP Basic credentials.</item>
/// <item>The appliance answers with an <c>api_key</c> when the realm needs no further
/// steps, or with a <c>resume_id</c> instead.</item>
/// <item>When a <c>resume_id</c> comes back, send <c>{"resume_id":"…"}</c> with the same
/// Basic header to obtain the API key.</item>
/// <item>From that point every request carries the key as the Basic user name with an
/// empty password.</item>
/// </list>
/// </summary>
internal static class IvantiRestAuth
{
    /// <summary>
    /// Legs of the handshake tolerated. The usual sequence is two — realm, then resume_id —
    /// so this allows for at most one further challenge before failing with a clear message.
    /// </summary>
    private const int MaxAuthLegs = 3;

    private static AuthenticationHeaderValue BasicHeader(string user, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));

    /// <summary>
    /// Authenticates against the appliance's realm-authentication endpoint and, when it
    /// succeeds, replaces the client's Authorization header with one built from the API key
    /// for every subsequent request. Returns <c>null</c> on success or a human-readable failure.
    /// </summary>
    public static async Task<string?> AuthenticateAsync(
        HttpClient client,
        IvantiConnectSecureDeploymentConfig cfg,
        string password,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cfg.Realm))
            return "No API realm is set. Enter the name of the authentication realm created on the " +
                   "appliance for API access — its primary auth server must be Administrators (local), " +
                   "AD, LDAP, RADIUS or TOTP.";

        var url = $"https://{cfg.Host}:{cfg.Port}/api/v1/realm_auth";

        // The Basic credentials stay on the client for every leg of the handshake.
        client.DefaultRequestHeaders.Authorization = BasicHeader(cfg.Username, password);

        string? apiKey = null;
        string? resumeId = null;

        for (var leg = 0; leg < MaxAuthLegs && apiKey == null; leg++)
        {
            var body = resumeId == null
                ? JsonSerializer.Serialize(new { realm = cfg.Realm })
                : JsonSerializer.Serialize(new { resume_id = resumeId });

            HttpResponseMessage resp;
            try
            {
                resp = await client.PostAsync(
                    url, new StringContent(body, Encoding.UTF8, "application/json"), ct);
            }
            catch (Exception ex)
            {
                return "Could not reach the Ivanti realm-authentication endpoint at " +
                       $"{url}: {ex.Message}";
            }

            using (resp)
            {
                var payload = await resp.Content.ReadAsStringAsync(ct);

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    return $"Ivanti rejected the credentials (401) for realm '{cfg.Realm}'. " +
                           "Check the admin username and password.";

                if (resp.StatusCode == HttpStatusCode.Forbidden)
                    return DescribeRealmAuthForbidden(cfg, url, payload);

                if (!resp.IsSuccessStatusCode)
                    return $"Ivanti refused the realm-authentication request for realm '{cfg.Realm}' " +
                           $"(HTTP {(int)resp.StatusCode}) at {url}." +
                           (string.IsNullOrWhiteSpace(payload) ? "" : " Response: " + Trunc(payload, 300));

                if (!TryReadAuthResponse(payload, out apiKey, out resumeId))
                    return "Ivanti accepted the realm-authentication request but the response contained " +
                           "neither an api_key nor a resume_id. Expected {\"api_key\":\"…\"} or " +
                           "{\"resume_id\":\"…\"}. Response: " + Trunc(payload, 400);
            }
        }

        if (string.IsNullOrWhiteSpace(apiKey))
            return $"The realm-authentication handshake for realm '{cfg.Realm}' did not produce an API " +
                   $"key within {MaxAuthLegs} exchanges — the appliance kept returning a resume_id. That " +
                   "usually means the realm requires an additional authentication step (for example MFA), " +
                   "which this integration cannot satisfy unattended. Use a realm whose primary auth " +
                   "server completes in one step.";

        // From here on the API key is sent as the Basic user name, with an empty password.
        client.DefaultRequestHeaders.Authorization = BasicHeader(apiKey, string.Empty);
        return null;
    }

    /// <summary>
    /// Reads either an <c>api_key</c> or a <c>resume_id</c> out of an authentication
    /// response, at the top level or wrapped in a single containing object.
    /// </summary>
    internal static bool TryReadAuthResponse(string payload, out string? apiKey, out string? resumeId)
    {
        apiKey = null;
        resumeId = null;
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            apiKey = ReadFirstString(doc.RootElement, "api_key", "apiKey", "apikey");
            resumeId = ReadFirstString(doc.RootElement, "resume_id", "resumeId", "resumeid");

            if (apiKey == null && resumeId == null)
            {
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.Object)
                        continue;
                    apiKey ??= ReadFirstString(prop.Value, "api_key", "apiKey", "apikey");
                    resumeId ??= ReadFirstString(prop.Value, "resume_id", "resumeId", "resumeid");
                }
            }

            return apiKey != null || resumeId != null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? ReadFirstString(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (obj.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(v.GetString()))
                return v.GetString();
        }
        return null;
    }

    private static string DescribeRealmAuthForbidden(
        IvantiConnectSecureDeploymentConfig cfg, string url, string payload) =>
        $"Ivanti refused the realm-authentication request with HTTP 403 at {url} " +
        $"(realm '{cfg.Realm}'). Ivanti answers 403 rather than 401 and sends no authentication " +
        "challenge, so this does not on its own tell you whether the credentials, the realm or the " +
        "licence is at fault. Check that the realm is an ADMIN realm (Administrators → Admin " +
        "Realms) and is spelled exactly as it appears there — the appliance's built-in admin realm " +
        "works and is named 'Admin Users' on current firmware, whereas 'Administrators' is an " +
        "authentication SERVER rather than a realm and is refused. Check too that Host and Port " +
        "reach the appliance's HTTPS interface (the internal and the management interface both " +
        "accept the realm sign-in); that the realm's primary auth server is Administrators (local), " +
        "AD, LDAP, RADIUS or TOTP — SAML and OAuth are not supported for API authentication; that " +
        "the account exists in that realm's auth server with the password given here; and that the " +
        "appliance is licensed for REST API access. The appliance's System → Log/Monitoring → Admin " +
        "Access and Events logs record the actual reason and are the fastest way to it." +
        (string.IsNullOrWhiteSpace(payload) ? "" : " Response: " + Trunc(payload, 200));

    private static string Trunc(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
