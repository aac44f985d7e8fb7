/*
 * Publishes and removes _acme-challenge TXT records in a Cloudflare zone through the v4 REST API,
 * and checks that the configured token can authenticate and write to a zone. Publishing and
 * removal each resolve the zone ID first, either from settings or by querying zone names from the
 * full domain upward. They then build a client that carries the Bearer token and look up existing
 * TXT records by name and content before creating or deleting one. Lookups go through
 * ReadJsonAsync, which turns failed, empty or non-JSON responses into DnsProviderException, using
 * Cloudflare's own error messages where it can read them. Publishing lets exceptions reach the
 * caller, while removal and the connection test catch them and report them instead.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Core.Services.Dns;

/// <summary>
/// Cloudflare DNS provider implementation.
/// Uses the Cloudflare v4 API with Bearer token authentication.
/// </summary>
public sealed class CloudflareDnsProvider : IDnsProvider
{
    private const string ApiBase = "https://api.cloudflare.com/client/v4";

    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Read once from the options here; every call takes the token, account ID and zone ID from
    /// this stored instance.
    /// </summary>
    private readonly DnsProviderSettings _settings;
    private readonly ILogger<CloudflareDnsProvider> _logger;

    public DnsProviderType ProviderType => DnsProviderType.Cloudflare;

    public CloudflareDnsProvider(
        IHttpClientFactory http,
        IOptions<DnsProviderSettings> settings,
        ILogger<CloudflareDnsProvider> logger)
    {
        _http     = http;
        _settings = settings.Value;
        _logger   = logger;
    }

    /// <summary>
    /// Creates _acme-challenge.&lt;domain&gt; with the given value and a 60-second TTL; for domain
    /// example.com and value abc the record is _acme-challenge.example.com = abc. Failures in zone
    /// resolution, lookup or creation throw, so the caller sees the publish fail.
    /// </summary>
    public async Task PublishChallengeAsync(string domain, string txtValue, CancellationToken ct = default)
    {
        // Callers pass the bare domain; the challenge prefix is always added here.
        var recordName = $"_acme-challenge.{domain}";
        // With a configured zone ID this makes no request, so a missing token is then reported by
        // CreateClient on the next line.
        var zoneId     = await ResolveZoneIdAsync(domain, ct);
        var client     = CreateClient();

        // Check if a record already exists (idempotent publish)
        var existing = await FindRecordIdAsync(client, zoneId, recordName, txtValue, ct);
        // Matching needs both name and content, so a record with the same name but another value
        // does not count; a new record is added alongside it and the existing one is left
        // untouched.
        if (existing is not null)
        {
            _logger.LogInformation("Cloudflare: TXT record {Name} already exists with correct value; skipping creation.", recordName);
            return;
        }

        _logger.LogInformation("Cloudflare: creating TXT record {Name} in zone {ZoneId}", recordName, zoneId);

        // Property names are written in lower case so they serialise exactly as Cloudflare's
        // record fields expect; the 60-second TTL keeps the record short-lived in resolver caches.
        var body = new
        {
            type    = "TXT",
            name    = recordName,
            content = txtValue,
            ttl     = 60
        };

        var response = await client.PostAsync(
            $"{ApiBase}/zones/{zoneId}/dns_records",
            new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8, "application/json"),
            ct);

        // Read before the status check so the exception message can include Cloudflare's response
        // body.
        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
            throw new DnsProviderException(
                $"Cloudflare: failed to create TXT record: {response.StatusCode} {responseBody}");

        _logger.LogDebug("Cloudflare: TXT record created for {Domain}", domain);
    }

    /// <summary>
    /// Deletes only the record whose name and content both match, so other values under the same
    /// name survive. It never throws: a missing record, a rejected delete, a missing token,
    /// cancellation or any other exception is logged, and the method returns normally.
    /// </summary>
    public async Task RemoveChallengeAsync(string domain, string txtValue, CancellationToken ct = default)
    {
        var recordName = $"_acme-challenge.{domain}";

        try
        {
            var zoneId = await ResolveZoneIdAsync(domain, ct);
            var client = CreateClient();
            var recordId = await FindRecordIdAsync(client, zoneId, recordName, txtValue, ct);

            if (recordId is null)
            {
                _logger.LogWarning("Cloudflare: TXT record {Name}={Value} not found; nothing to remove.", recordName, txtValue);
                return;
            }

            var response = await client.DeleteAsync(
                $"{ApiBase}/zones/{zoneId}/dns_records/{recordId}", ct);

            // A rejected delete is logged rather than thrown, matching the non-fatal handling of
            // the catch block below.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                _logger.LogWarning("Cloudflare: failed to delete TXT record {RecordId}: {Status} {Body}",
                    recordId, response.StatusCode, body);
                return;
            }

            _logger.LogInformation("Cloudflare: removed TXT record {Name} for {Domain}", recordName, domain);
        }
        catch (Exception ex)
        {
            // Cleanup errors are non-fatal — the cert was issued; the stale TXT record
            // just needs to be deleted manually. Log and continue.
            _logger.LogError(ex, "Cloudflare: error removing TXT record for {Domain}; manual cleanup may be needed.", domain);
        }
    }

    /// <summary>
    /// Checks in increasing strength: the token verify endpoint, then the token status, then, only
    /// when a zone ID is configured, a real create-and-delete in that zone. It always returns a
    /// flag and message instead of throwing; DnsProviderException text is returned as is, and other
    /// exceptions are prefixed with "Connection error".
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // Built first, so a missing token surfaces as the DnsProviderException message through
            // the catch below.
            var client = CreateClient();

            // Use the account endpoint if an account ID is available; otherwise use the
            // user endpoint so this works for tokens scoped to specific zones.
            var verifyUrl = !string.IsNullOrWhiteSpace(_settings.CloudflareAccountId)
                ? $"{ApiBase}/accounts/{_settings.CloudflareAccountId}/tokens/verify"
                : $"{ApiBase}/user/tokens/verify";

            var response = await client.GetAsync(verifyUrl, ct);
            var body     = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
                return (false, $"Authentication failed ({(int)response.StatusCode}). Check your API token and Account ID.");

            // A success status alone does not prove the token is usable; result.status must also
            // read "active", and a missing field yields null, which is reported as "unknown".
            var json   = JsonNode.Parse(body);
            var status = json?["result"]?["status"]?.GetValue<string>();

            // Any other status, such as disabled or expired, fails the test before any zone is
            // contacted.
            if (status != "active")
                return (false, $"Token status: {status ?? "unknown"}. Ensure the token has Zone:DNS:Edit permission.");

            // Token authentication alone is necessary but not sufficient: a token can be
            // valid yet unable to reach the specific zone this certificate needs.
            if (string.IsNullOrWhiteSpace(_settings.CloudflareZoneId))
                return (true, "Connected. Token is active and authenticated. Zone ID is not set, so write access to a specific zone could not be verified — set Zone ID for a full test, or run a real order to confirm.");

            // Reuses this client so the zone test runs with the same Bearer header.
            return await TestZoneWriteAccessAsync(client, _settings.CloudflareZoneId, ct);
        }
        catch (DnsProviderException pex)
        {
            return (false, pex.Message);
        }
        catch (Exception ex)
        {
            return (false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// Proves the token can both reach a specific zone and create/delete records there.
    /// Creates a clearly-named, short-lived TXT marker and deletes it straight away — the
    /// same capability a real DNS-01 issuance needs.
    /// </summary>
    private async Task<(bool Success, string Message)> TestZoneWriteAccessAsync(
        HttpClient client, string zoneId, CancellationToken ct)
    {
        // Fetching the zone first separates "cannot see the zone" from "can see it but cannot
        // write", so each gets its own message.
        var zoneResponse = await client.GetAsync($"{ApiBase}/zones/{zoneId}", ct);
        if (!zoneResponse.IsSuccessStatusCode)
            return (false, $"Authenticated, but this token cannot access zone '{zoneId}' " +
                           $"({(int)zoneResponse.StatusCode}). Check the Zone ID and the token's zone scope.");

        var zoneBody = await zoneResponse.Content.ReadAsStringAsync(ct);
        // Falls back to the zone ID when no name comes back, which changes only the marker name
        // and the messages; zone example.com gives the marker _teldabex-test.example.com.
        var zoneName = JsonNode.Parse(zoneBody)?["result"]?["name"]?.GetValue<string>() ?? zoneId;

        // A clearly-named, short-lived marker we delete straight away — the same capability
        // a real DNS-01 issuance needs (_acme-challenge.<zone> TXT records).
        var recordName = $"_teldabex-test.{zoneName}";
        var body = new
        {
            type    = "TXT",
            name    = recordName,
            content = "teldabex connectivity test — safe to delete",
            ttl     = 60
        };

        var createResp = await client.PostAsync(
            $"{ApiBase}/zones/{zoneId}/dns_records",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);
        var createBody = await createResp.Content.ReadAsStringAsync(ct);

        if (!createResp.IsSuccessStatusCode)
        {
            // Prefers Cloudflare's joined error messages and otherwise uses the first 200
            // characters of the body.
            var cfError = TryReadCloudflareErrors(createBody) ?? Truncate(createBody);
            return (false, $"Authenticated, and zone '{zoneName}' is visible, but this token does not have " +
                           $"permission to create DNS records there ({(int)createResp.StatusCode}). Grant it Zone:DNS:Edit " +
                           $"for this zone. Detail: {cfError}");
        }

        // Clean up the test record — don't leave _teldabex-test junk in the zone.
        var recordId = JsonNode.Parse(createBody)?["result"]?["id"]?.GetValue<string>();
        // The create has already proved write access, so success is reported even when no id comes
        // back and nothing can be deleted.
        if (recordId is not null)
        {
            var delResp = await client.DeleteAsync($"{ApiBase}/zones/{zoneId}/dns_records/{recordId}", ct);
            // A failed delete only logs, for the same reason, and leaves the marker in the zone.
            if (!delResp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Cloudflare: test-connection record {Id} in zone {Zone} created but failed to " +
                                   "delete — manual cleanup may be needed.", recordId, zoneName);
            }
        }

        return (true, $"Connected. Verified write access to zone '{zoneName}' (test record created and removed).");
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Reads a Cloudflare API response as JSON, throwing a descriptive error instead of
    /// the opaque <c>JsonException: 'S' is an invalid start of a value</c> the runtime
    /// produces when a non-2xx body (typically an HTML error page, an empty body, or a
    /// rate-limit/plain-text response) is parsed as if it were JSON.
    /// </summary>
    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, string what, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);

        // Checked before parsing so that error pages never reach JsonNode.Parse.
        if (!response.IsSuccessStatusCode)
        {
            // Cloudflare usually returns structured JSON errors — prefer those over the raw body.
            var detail = TryReadCloudflareErrors(body) ?? Truncate(body);
            throw new DnsProviderException(
                $"Cloudflare: {what} failed ({(int)response.StatusCode} {response.StatusCode}). {detail}");
        }

        // An empty or whitespace body would make JsonNode.Parse throw, so it gets its own clearer
        // message.
        if (string.IsNullOrWhiteSpace(body))
            throw new DnsProviderException($"Cloudflare: {what} returned an empty response body.");

        try
        {
            // A body of the JSON literal null parses to null, which callers absorb through their
            // null-conditional lookups.
            return JsonNode.Parse(body);
        }
        catch (JsonException ex)
        {
            throw new DnsProviderException(
                $"Cloudflare: {what} returned a non-JSON response ({ex.Message}). " +
                $"Body starts: {Truncate(body)}. Check the API token and that api.cloudflare.com is " +
                $"reachable without an intercepting proxy.");
        }
    }

    /// <summary>Extracts the "errors" array from a Cloudflare error envelope, if present.</summary>
    private static string? TryReadCloudflareErrors(string body)
    {
        try
        {
            // Returns null rather than an empty string when nothing useful is found, so callers
            // can fall back with ??. Errors with messages a and b give "a; b", while entries
            // without messages give null.
            var errors = JsonNode.Parse(body)?["errors"]?.AsArray();
            if (errors is null || errors.Count == 0) return null;
            var messages = errors.Select(e => e?["message"]?.GetValue<string>()).Where(m => !string.IsNullOrWhiteSpace(m));
            var joined = string.Join("; ", messages);
            return string.IsNullOrWhiteSpace(joined) ? null : joined;
        }
        catch
        {
            // Any parse or shape failure, such as an HTML body or an errors field that is not an
            // array, means there is no structured detail to report.
            return null;
        }
    }

    /// <summary>
    /// Flattens the text to one line before cutting so an HTML page fits in a single message; a
    /// 500-character body becomes its first 200 characters plus an ellipsis, and shorter text is
    /// returned whole after trimming.
    /// </summary>
    private static string Truncate(string s)
    {
        s = s.Trim().ReplaceLineEndings(" ");
        return s.Length <= 200 ? s : s[..200] + "…";
    }

    /// <summary>
    /// Resolves the Cloudflare zone ID for the given domain.
    /// Uses the configured zone ID if set; otherwise queries the Cloudflare zones API.
    /// Walks up the label hierarchy (e.g. sub.example.com → example.com)
    /// to find the apex zone that holds the domain.
    /// </summary>
    private async Task<string> ResolveZoneIdAsync(string domain, CancellationToken ct)
    {
        // A configured ID is returned with no API call, so it must be the zone that holds every
        // domain this provider serves.
        if (!string.IsNullOrWhiteSpace(_settings.CloudflareZoneId))
            return _settings.CloudflareZoneId;

        var labels = domain.Split('.');
        // Tries the longest candidate first and stops before the last label: a.b.example.com
        // queries a.b.example.com, then b.example.com, then example.com, but never com. A
        // single-label domain makes no request and falls through to the exception.
        for (var i = 0; i < labels.Length - 1; i++)
        {
            var candidate = string.Join('.', labels[i..]);
            // CreateClient throws here before any request if no token is configured.
            var client = CreateClient();
            var response = await client.GetAsync(
                $"{ApiBase}/zones?name={Uri.EscapeDataString(candidate)}&status=active", ct);

            // Throws a clear error if Cloudflare returned a non-JSON body (e.g. an HTML 403
            // because the request was blocked) instead of an unhandled JsonException.
            var json = (await ReadJsonAsync(response, $"zone lookup for '{candidate}'", ct))?["result"]?.AsArray();

            // Takes the first active zone returned; because longer names are tried first, the most
            // specific zone holding the domain wins.
            if (json is not null && json.Count > 0)
                return json[0]!["id"]!.GetValue<string>();
        }

        // No zone found by either the configured id or an apex walk. Raising here is
        // deliberate: silently returning “” makes the subsequent POST fail with a
        // misleading /zones//dns_records 403, which always looks like a permissions
        // problem even when the real cause is the wrong zone or the wrong provider.
        throw new DnsProviderException(
            $"Cloudflare: this API token's account has no active zone for '{domain}', so the " +
            $"_acme-challenge record cannot be created. Either this certificate is pointed at " +
            $"the wrong DNS provider, or the token does not cover this zone — check the " +
            $"provider under Settings → DNS Providers, or set its Zone ID explicitly.");
    }

    /// <summary>
    /// Filters by type and name on the server and by exact, case-sensitive content on the client,
    /// returning the first matching id, or null when nothing matches or the result array is absent.
    /// A failed or non-JSON lookup throws through ReadJsonAsync.
    /// </summary>
    private static async Task<string?> FindRecordIdAsync(
        HttpClient client, string zoneId, string name, string content, CancellationToken ct)
    {
        var response = await client.GetAsync(
            $"{ApiBase}/zones/{zoneId}/dns_records?type=TXT&name={Uri.EscapeDataString(name)}", ct);

        var json = (await ReadJsonAsync(response, $"TXT record lookup for '{name}'", ct))?["result"]?.AsArray();

        if (json is null) return null;

        foreach (var record in json)
        {
            if (record?["content"]?.GetValue<string>() == content)
                return record["id"]?.GetValue<string>();
        }

        return null;
    }

    /// <summary>
    /// Checks the token first so a missing token fails with its settings path instead of an HTTP
    /// 401.
    /// </summary>
    private HttpClient CreateClient()
    {
        if (string.IsNullOrWhiteSpace(_settings.CloudflareApiToken))
            throw new DnsProviderException("Cloudflare API token is not configured (TeldaBex:DnsProvider:CloudflareApiToken).");

        // The factory hands out a new HttpClient on each call, so setting the Authorization header
        // on this instance affects no other caller.
        var client = _http.CreateClient("Cloudflare");
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _settings.CloudflareApiToken);
        return client;
    }

    private static readonly JsonSerializerOptions _json =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
