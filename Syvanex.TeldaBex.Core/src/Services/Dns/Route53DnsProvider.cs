/*
 * Publishes and removes `_acme-challenge` TXT records in Route53 hosted zones and checks that the
 * configured key pair can read and write a zone, talking to the REST API with hand-signed SigV4
 * requests. Publishing and removal both resolve a zone ID, either the configured one or one found
 * by a label-by-label lookup, and send a one-change XML batch through ChangeRecordAsync. The
 * connection test first lists zones at account level, then, when a zone ID is set, creates and
 * deletes a throwaway record. Every request goes through SendSignedAsync, which reads the keys
 * from settings on each call. Responses are read as raw XML with regexes, and DescribeAwsFailure
 * turns AWS error codes into admin-facing text.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvanex.TeldaBex.Core.Services.Dns;

/// <summary>
/// Route53 DNS provider. Uses AWS Signature Version 4 directly — no AWS SDK — so the API surface
/// is small and fully visible.
///
/// Credentials and the optional hosted-zone ID come from <see cref="DnsProviderSettings"/>.
///
/// IAM permissions used by this provider:
///   route53:ListHostedZones            (test connection)
///   route53:ListHostedZonesByName      (find the zone for the domain)
///   route53:GetHostedZone              (test connection against a configured zone)
///   route53:ListResourceRecordSets     (check whether the TXT record already exists)
///   route53:ChangeResourceRecordSets   (the write permission cert ordering needs)
/// </summary>
public sealed class Route53DnsProvider : IDnsProvider
{
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// IOptions&lt;T&gt;.Value is read once here, so every call uses the settings as they were
    /// bound when this provider was built.
    /// </summary>
    private readonly DnsProviderSettings _settings;
    private readonly ILogger<Route53DnsProvider> _logger;

    /// <summary>
    /// Service and Region go into both the credential scope and the derived signing key; Host must
    /// stay equal to the host in the URL built in SendSignedAsync, because the signed "host" header
    /// is taken from this constant while the request goes to that URL.
    /// </summary>
    private const string Service = "route53";
    private const string Region = "us-east-1"; // Route53 is global but its signing region is us-east-1
    private const string Host = "route53.amazonaws.com";

    public DnsProviderType ProviderType => DnsProviderType.Route53;

    public Route53DnsProvider(IHttpClientFactory http, IOptions<DnsProviderSettings> settings, ILogger<Route53DnsProvider> logger)
    {
        _http = http;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// The zone is resolved here and again inside ChangeRecordAsync, so without a configured zone
    /// ID the hosted-zone lookup runs twice per publish.
    /// </summary>
    public async Task PublishChallengeAsync(string domain, string txtValue, CancellationToken ct = default)
    {
        string recordName = "_acme-challenge." + domain;
        string zoneId = await ResolveHostedZoneIdAsync(domain, ct);

        // Idempotent UPSERT guard: if the record already exists with the right value, skip.
        bool exists = await TxtRecordExistsAsync(zoneId, recordName, txtValue, ct);
        // TxtRecordExistsAsync answers false on any failed read, so a lookup error falls through
        // to the UPSERT instead of failing the publish.
        if (exists)
        {
            _logger.LogInformation("Route53: TXT record {Name} already exists with correct value; skipping UPSERT.", recordName);
            return;
        }

        // UPSERT creates the TXT record set or replaces it, so afterwards the set holds only this
        // one value.
        await ChangeRecordAsync(domain, txtValue, "UPSERT", ct);
    }

    /// <summary>
    /// Never throws: missing credentials, AWS errors and cancellation are all caught by the broad
    /// catch and only logged.
    /// </summary>
    public async Task RemoveChallengeAsync(string domain, string txtValue, CancellationToken ct = default)
    {
        try
        {
            await ChangeRecordAsync(domain, txtValue, "DELETE", ct);
        }
        catch (Exception ex)
        {
            // Best-effort cleanup — a stale _acme-challenge TXT is harmless and does not block
            // certificate validity, so failing a renewal over a cleanup error would be a regression.
            _logger.LogError(ex, "Route53: error removing TXT record for {Domain}; manual cleanup may be needed.", domain);
        }
    }

    /// <summary>
    /// Never throws; a DnsProviderException message, such as a missing key setting, is returned as
    /// is, and any other exception is prefixed with "Connection error:".
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // First prove the credentials themselves are valid. ListHostedZones is account-level,
            // so it does not confuse "wrong zone ID" with "bad key".
            var listResp = await SignedGetAsync("/2013-04-01/hostedzone?maxitems=1", ct);
            // The body is read before the status check because the failure branch passes it to
            // DescribeAwsFailure.
            string listBody = await listResp.Content.ReadAsStringAsync(ct);
            if (!listResp.IsSuccessStatusCode)
            {
                return (false, DescribeAwsFailure(listResp.StatusCode, listBody, "route53:ListHostedZones"));
            }

            // Counts zones by matching the Id prefix in the raw XML rather than parsing it, and
            // only sees the zones in this one response page.
            int accountZoneCount = Regex.Matches(listBody, "<Id>/hostedzone/").Count;

            // A hosted-zone ID was saved, so exercise the surface a real certificate order needs:
            // read access to that zone and write access within it.
            if (!string.IsNullOrWhiteSpace(_settings.Route53HostedZoneId))
            {
                // When a zone ID is configured, the write test's result replaces the account-level
                // result entirely, including its failure messages.
                return await TestZoneWriteAccessAsync(ct);
            }

            // Success here proves only that the key pair authenticates and may list zones.
            return (true, $"Connected. Found {accountZoneCount} hosted zone(s) accessible with these credentials. " +
                          "Hosted Zone ID is not set, so write access to a specific zone could not be verified " +
                          "— set Hosted Zone ID for a full test, or run a real order to confirm.");
        }
        catch (DnsProviderException ex)
        {
            return (false, ex.Message);
        }
        catch (Exception ex)
        {
            return (false, "Connection error: " + ex.Message);
        }
    }

    /// <summary>
    /// Proves read access to the configured zone and then proves write access by creating
    /// and removing a throwaway record in it (GetHostedZone, then ChangeResourceRecordSets).
    /// </summary>
    private async Task<(bool ok, string detail)> TestZoneWriteAccessAsync(CancellationToken ct)
    {
        // Normalises the ID the same way ResolveHostedZoneIdAsync does: "/hostedzone/ABC" loses
        // the leading slash and then the "hostedzone/" prefix, giving "ABC"; a bare "ABC" passes
        // through unchanged.
        string zoneId = _settings.Route53HostedZoneId!.TrimStart('/').Replace("hostedzone/", "");

        var zoneResp = await SignedGetAsync("/2013-04-01/hostedzone/" + zoneId, ct);
        if (!zoneResp.IsSuccessStatusCode)
        {
            string body = await zoneResp.Content.ReadAsStringAsync(ct);
            return (false,
                $"Authenticated, but could not read hosted zone '{zoneId}'. " +
                DescribeAwsFailure(zoneResp.StatusCode, body, "route53:GetHostedZone") +
                " If the zone ID itself is wrong AWS reports NoSuchHostedZone rather than a denial.");
        }

        string zoneBody = await zoneResp.Content.ReadAsStringAsync(ct);
        // Takes the first Name element of the GetHostedZone response, which is the zone name with
        // a trailing dot ("example.com." becomes "example.com"); without a match the zone ID
        // stands in as the name.
        Match nameMatch = Regex.Match(zoneBody, "<Name>([^<]+)</Name>");
        string zoneName = nameMatch.Success ? nameMatch.Groups[1].Value.TrimEnd('.') : zoneId;

        // Name the test record inside the zone we just proved readable.
        string testName = "_teldabex-test." + zoneName;
        // The value is wrapped in literal quotes inside the XML because Route53 expects TXT values
        // as quoted strings.
        const string Value = "teldabex connectivity test";

        // One builder serves both calls so the DELETE repeats exactly the name, type, TTL and
        // value of the UPSERT, which Route53 requires before it will delete a record set.
        string UpsertXml(string action) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ChangeResourceRecordSetsRequest xmlns=""https://route53.amazonaws.com/doc/2013-04-01/"">
  <ChangeBatch>
    <Changes>
      <Change>
        <Action>{action}</Action>
        <ResourceRecordSet>
          <Name>{testName}</Name>
          <Type>TXT</Type>
          <TTL>60</TTL>
          <ResourceRecords>
            <ResourceRecord>
              <Value>""{Value}""</Value>
            </ResourceRecord>
          </ResourceRecords>
        </ResourceRecordSet>
      </Change>
    </Changes>
  </ChangeBatch>
</ChangeResourceRecordSetsRequest>";

        var upsertResp = await SignedPostAsync("/2013-04-01/hostedzone/" + zoneId + "/rrset",
            UpsertXml("UPSERT"), ct);
        string upsertBody = await upsertResp.Content.ReadAsStringAsync(ct);
        // Any non-success status here is reported as a missing write permission, with the status
        // code and a shortened copy of AWS's body.
        if (!upsertResp.IsSuccessStatusCode)
        {
            return (false,
                $"Authenticated, and hosted zone '{zoneName}' is visible, but these credentials do " +
                $"not have permission to change records there ({(int)upsertResp.StatusCode}). Grant " +
                $"route53:ChangeResourceRecordSets on this zone. Detail: {Truncate(upsertBody)}");
        }

        // Clean up immediately rather than leaving a stray record in the zone.
        var deleteResp = await SignedPostAsync("/2013-04-01/hostedzone/" + zoneId + "/rrset",
            UpsertXml("DELETE"), ct);
        // A failed cleanup is only logged; the result still reports success, because the UPSERT
        // already proved write access.
        if (!deleteResp.IsSuccessStatusCode)
        {
            _logger.LogWarning("Route53: test-connection record {Name} in zone {Zone} created but failed to delete — manual cleanup may be needed.", testName, zoneName);
        }

        return (true, $"Connected. Verified write access to hosted zone '{zoneName}' (test record created and removed).");
    }

    /// <summary>
    /// Trims, turns line breaks into spaces and caps the text at 200 characters, so a 250-character
    /// error body becomes its first 200 characters followed by "…".
    /// </summary>
    private static string Truncate(string s)
    {
        s = s.Trim().ReplaceLineEndings(" ");
        return s.Length > 200 ? s[..200] + "…" : s;
    }

    /// <summary>
    /// Called with "UPSERT" or "DELETE"; throws DnsProviderException on any rejection except a
    /// DELETE of a record that is already gone.
    /// </summary>
    private async Task ChangeRecordAsync(string domain, string txtValue, string action, CancellationToken ct)
    {
        string recordName = "_acme-challenge." + domain;
        string zoneId = await ResolveHostedZoneIdAsync(domain, ct);

        _logger.LogInformation("Route53: {Action} TXT record {Name} in zone {ZoneId}", action, recordName, zoneId);

        // The TXT value is inserted as given between quotes, with no XML escaping, so callers pass
        // plain token text.
        string xml = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ChangeResourceRecordSetsRequest xmlns=""https://route53.amazonaws.com/doc/2013-04-01/"">
  <ChangeBatch>
    <Changes>
      <Change>
        <Action>{action}</Action>
        <ResourceRecordSet>
          <Name>{recordName}</Name>
          <Type>TXT</Type>
          <TTL>60</TTL>
          <ResourceRecords>
            <ResourceRecord>
              <Value>""{txtValue}""</Value>
            </ResourceRecord>
          </ResourceRecords>
        </ResourceRecordSet>
      </Change>
    </Changes>
  </ChangeBatch>
</ChangeResourceRecordSetsRequest>";

        string path = $"/2013-04-01/hostedzone/{zoneId}/rrset";
        var resp = await SignedPostAsync(path, xml, ct);

        string body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            // The absent-record case is recognised only by this phrase in AWS's message text,
            // matched without regard to case.
            if (action == "DELETE" && body.Contains("but it was not found", StringComparison.OrdinalIgnoreCase))
            {
                // The record being absent is the state DELETE was asked for; AWS reports that as
                // an error, but the cleanup has in effect succeeded.
                _logger.LogDebug("Route53: DELETE for {Name} reported the record as absent, which is the intended end state; treating as success.", recordName);
                return;
            }

            throw new DnsProviderException(
                $"Route53: {action} failed for {recordName}. " +
                DescribeAwsFailure(resp.StatusCode, body, "route53:ChangeResourceRecordSets"));
        }

        _logger.LogDebug("Route53: {Action} TXT record complete for {Domain}", action, domain);
    }

    /// <summary>
    /// Resolves a certificate domain to its Route53 hosted zone ID by asking AWS what it actually
    /// holds rather than guessing at a single parent domain.
    ///
    /// The domain's labels are walked from most to least specific and the first one AWS has a zone
    /// for is taken, via ListHostedZonesByName with DNSName.
    ///
    /// The configured <c>Route53HostedZoneId</c> setting, when present, wins outright and skips
    /// the lookup entirely.
    /// </summary>
    private async Task<string> ResolveHostedZoneIdAsync(string domain, CancellationToken ct)
    {
        // The configured ID skips the lookup for every domain, so all domains served by this
        // provider go to that one zone.
        if (!string.IsNullOrWhiteSpace(_settings.Route53HostedZoneId))
        {
            return _settings.Route53HostedZoneId.TrimStart('/').Replace("hostedzone/", "");
        }

        // For "a.b.example.com" the loop tries "a.b.example.com", then "b.example.com", then
        // "example.com", and never "com" on its own.
        string[] labels = domain.Split('.');

        // Most-specific first, stopping before the top-level label alone. A two-label domain has
        // exactly one candidate.
        for (int i = 0; i < labels.Length - 1; i++)
        {
            string candidate = string.Join('.', labels[i..]);

            // The candidate is escaped before the call, and the signer later decodes and
            // re-encodes it for the canonical query. One item is enough because only the first
            // zone in lexical order can be the exact match.
            string url = "/2013-04-01/hostedzonesbyname?dnsname=" + Uri.EscapeDataString(candidate) + "&maxitems=1";
            var resp = await SignedGetAsync(url, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);

            // ListHostedZonesByName walks lexically and can return the NEXT zone when there is no
            // exact match, so "Name" must be checked to equal the candidate before it counts.
            var idMatch = Regex.Match(body, "<Id>/hostedzone/([^<]+)</Id>");
            var nameMatch = Regex.Match(body, "<Name>([^<]+)</Name>");
            // An error response has no Id or Name element, so a denied or failed lookup silently
            // moves on to the next candidate and can end in the exception below. The captured ID
            // excludes the "/hostedzone/" prefix, so a bare ID is returned.
            if (idMatch.Success && nameMatch.Success &&
                string.Equals(nameMatch.Groups[1].Value.TrimEnd('.'), candidate, StringComparison.OrdinalIgnoreCase))
            {
                return idMatch.Groups[1].Value;
            }
        }

        // Nothing matched: either the certificate is pointed at the wrong DNS provider, or the
        // IAM policy does not allow route53:ListHostedZonesByName.
        throw new DnsProviderException(
            $"Route53: these credentials can see no hosted zone for '{domain}', so the " +
            "_acme-challenge record cannot be created. Either this certificate is pointed at the " +
            "wrong DNS provider, or the IAM policy does not allow route53:ListHostedZonesByName " +
            "(which must be granted on \"Resource\": \"*\"). Check the provider under " +
            "Settings → DNS Providers, or set its Hosted Zone ID explicitly.");
    }

    /// <summary>
    /// Reports whether the TXT record already holds the expected value, so a retried challenge
    /// does not re-UPSERT the zone.
    /// </summary>
    private async Task<bool> TxtRecordExistsAsync(string zoneId, string recordName, string txtValue, CancellationToken ct)
    {
        // The name and type parameters set where the listing starts, and with maxitems=1 only the
        // first record set from that point is examined.
        string url = $"/2013-04-01/hostedzone/{zoneId}/rrset" +
                     $"?name={Uri.EscapeDataString(recordName)}&type=TXT&maxitems=1";

        var resp = await SignedGetAsync(url, ct);
        // Any failed read reports "absent", which makes the caller perform the UPSERT.
        if (!resp.IsSuccessStatusCode)
        {
            return false;
        }

        string body = await resp.Content.ReadAsStringAsync(ct);
        // The match is exact and case-sensitive on the quoted value, so another challenge value
        // already in the set does not count.
        return body.Contains("<Value>\"" + txtValue + "\"</Value>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns an AWS error body into something an admin can act on.
    ///
    /// Route 53's error envelope is <c>&lt;ErrorResponse&gt;&lt;Error&gt;&lt;Code&gt;…&lt;/Code&gt;
    /// &lt;Message&gt;…&lt;/Message&gt;</c>; its codes and messages are specific enough to name
    /// the missing IAM action or the mistake in the request.
    /// </summary>
    internal static string DescribeAwsFailure(HttpStatusCode status, string body, string attemptedAction)
    {
        // Both values are empty when the element is missing or the body is null; only the first
        // occurrence of each is used.
        string code = Match(body, "<Code>([^<]+)</Code>");
        string awsMessage = Match(body, "<Message>([^<]+)</Message>");

        // Arms are tried in order, so the "not permitted in zone" InvalidChangeBatch arm must stay
        // above the general InvalidChangeBatch arm. The two discard arms separate "no code at all"
        // from "an unlisted code".
        string headline = code switch
        {
            "AccessDenied" or "AccessDeniedException"
                => $"The credentials are valid but are not allowed to call {attemptedAction}. " +
                   "This is an IAM policy problem, not a credentials problem. Note that " +
                   "ListHostedZones and ListHostedZonesByName do not support resource-level " +
                   "permissions — they must be granted on \"Resource\": \"*\", in their own " +
                   "statement. See Help → DNS providers for a policy that covers every call this " +
                   "provider makes.",
            "InvalidClientTokenId" or "UnrecognizedClientException"
                => "The Access Key ID is not recognised by AWS — check it for a typo, and that " +
                   "the key has not been deleted or belongs to a different account.",
            "SignatureDoesNotMatch"
                => "The Access Key ID is valid but the request signature does not match, which " +
                   "means the Secret Access Key is wrong or truncated. Re-enter it — AWS shows a " +
                   "secret only once, so a partially-copied value is the usual cause.",
            "ExpiredToken" or "ExpiredTokenException" or "TokenRefreshRequired"
                => "The credentials have expired. These fields expect a long-lived IAM user " +
                   "access key, not temporary STS session credentials.",
            "SignatureDoesNotMatchException" or "RequestExpired"
                => "AWS rejected the request as expired, which usually means this server's " +
                   "clock is skewed. SigV4 tolerates about 5 minutes.",
            "NoSuchHostedZone"
                => "No hosted zone exists with that ID in this account — check the Hosted Zone ID.",
            "InvalidChangeBatch" when awsMessage.Contains("not permitted in zone", StringComparison.OrdinalIgnoreCase)
                => "This Route 53 provider does not host that domain — the record belongs to a " +
                   "different zone from the one it is configured for. Point the certificate at " +
                   "the DNS provider that hosts this domain, or correct this provider's Hosted " +
                   "Zone ID.",
            "InvalidChangeBatch"
                => "Route 53 rejected the change batch. AWS's message above names the specific " +
                   "record and reason.",
            _ when string.IsNullOrWhiteSpace(code)
                => $"AWS refused the {attemptedAction} call and returned no error code.",
            _ => $"AWS refused the {attemptedAction} call with error code '{code}'."
        };

        // A 403 with code AccessDenied and a message becomes "AWS returned 403. The credentials
        // are valid but are not allowed to call … AWS said: <message>".
        return $"AWS returned {(int)status}. {headline}" +
               (string.IsNullOrWhiteSpace(awsMessage) ? "" : $" AWS said: {awsMessage}");
    }

    private static string Match(string input, string pattern)
    {
        Match m = Regex.Match(input ?? "", pattern);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// A GET signs the hash of the empty body, and SendSignedAsync attaches no content to it.
    /// </summary>
    private Task<HttpResponseMessage> SignedGetAsync(string path, CancellationToken ct) =>
        SendSignedAsync(HttpMethod.Get, path, string.Empty, ct);

    private Task<HttpResponseMessage> SignedPostAsync(string path, string body, CancellationToken ct) =>
        SendSignedAsync(HttpMethod.Post, path, body, ct);

    /// <summary>
    /// Both key settings are checked before any network call, so a null key throws
    /// DnsProviderException without contacting AWS.
    /// </summary>
    private async Task<HttpResponseMessage> SendSignedAsync(HttpMethod method, string path, string body, CancellationToken ct)
    {
        string accessKeyId = _settings.Route53AccessKeyId
            ?? throw new DnsProviderException("Route53AccessKeyId is not configured.");
        string secretKey = _settings.Route53SecretAccessKey
            ?? throw new DnsProviderException("Route53SecretAccessKey is not configured.");

        // ----- Build the request -----
        var now = DateTime.UtcNow;
        // Both stamps come from one UtcNow reading, so the date in the credential scope always
        // matches the x-amz-date header.
        string dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string amzDate = now.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);

        string bodyHash = Sha256Hex(body);
        string url = $"https://route53.amazonaws.com{path}";

        // ----- 1. Canonical request -----
        // BuildCanonicalRequest splits off and canonicalises the query string, if present.
        var canonicalHeaders = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = Host,
            ["x-amz-date"] = amzDate,
        };
        // The ordinal-sorted dictionary gives signed headers "host;x-amz-date", and SigV4 requires
        // the names in that sorted, lower-case form.
        string signedHeaders = string.Join(";", canonicalHeaders.Keys);
        // Each header ends in "\n", and BuildCanonicalRequest then adds its own separator, which
        // produces the blank line SigV4 expects after the headers.
        string canonicalHeadersString = string.Concat(canonicalHeaders.Select(kv => kv.Key + ":" + kv.Value + "\n"));

        string canonicalRequest = BuildCanonicalRequest(
            method.Method,
            path,
            canonicalHeadersString,
            signedHeaders,
            bodyHash);

        // ----- 2. String to sign -----
        string credentialScope = $"{dateStamp}/{Region}/{Service}/aws4_request";
        // The canonical request is hashed to lower-case hex, and that hash, not the request text,
        // is what gets signed.
        string stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{credentialScope}\n{Sha256Hex(canonicalRequest)}";

        // ----- 3. Signing key -----
        byte[] signingKey = GetSigningKey(secretKey, dateStamp, Region, Service);

        // ----- 4. Signature -----
        string signature = HmacHex(signingKey, stringToSign);

        // ----- 5. Authorization header -----
        string authHeader = $"AWS4-HMAC-SHA256 Credential={accessKeyId}/{credentialScope}, " +
                            $"SignedHeaders={signedHeaders}, " +
                            $"Signature={signature}";

        // ----- 6. Build HttpRequestMessage -----
        var req = new HttpRequestMessage(method, url);
        // Both headers are added raw, without header parsing, so they reach the wire exactly as
        // they were signed. The Host header comes from the URL, which is why it must equal the
        // Host constant.
        req.Headers.TryAddWithoutValidation("Authorization", authHeader);
        req.Headers.TryAddWithoutValidation("x-amz-date", amzDate);

        // Content-Type is added here but is not among the signed headers, so it can change without
        // breaking the signature.
        if (!string.IsNullOrEmpty(body))
        {
            req.Content = new StringContent(body, Encoding.UTF8, "application/xml");
        }

        var client = _http.CreateClient("Route53");
        return await client.SendAsync(req, ct);
    }

    // ----- SigV4 internals -----

    /// <summary>
    /// Builds the SigV4 canonical request.
    ///
    /// The query string is canonicalised properly — keys and values URI-encoded, pairs sorted —
    /// since any other form of it produces a bad signature.
    /// </summary>
    internal static string BuildCanonicalRequest(
        string method,
        string pathWithQuery,
        string canonicalHeaders,
        string signedHeaders,
        string bodyHash)
    {
        // Only the first '?' separates path from query. The path is used as given, so it must
        // already be in canonical form.
        int q = pathWithQuery.IndexOf('?');
        string path = q < 0 ? pathWithQuery : pathWithQuery[..q];
        string query = q < 0 ? string.Empty : BuildCanonicalQueryString(pathWithQuery[(q + 1)..]);

        // An empty path is "/" by SigV4 rules.
        if (path.Length == 0)
        {
            path = "/";
        }

        // For GET "/2013-04-01/hostedzone?maxitems=1" this gives the lines GET,
        // /2013-04-01/hostedzone, maxitems=1, host:route53.amazonaws.com, x-amz-date:<stamp>, an
        // empty line, host;x-amz-date and the body hash.
        return $"{method}\n{path}\n{query}\n{canonicalHeaders}\n{signedHeaders}\n{bodyHash}";
    }

    /// <summary>
    /// Canonical query string: pairs sorted by encoded key then value, each side URI-encoded with
    /// the SigV4 rules (unreserved characters only, upper-case hex), joined by <c>&amp;</c>.
    /// </summary>
    internal static string BuildCanonicalQueryString(string query)
    {
        // A path without a query still yields an empty third line in the canonical request.
        if (string.IsNullOrEmpty(query))
        {
            return string.Empty;
        }

        // Empty segments from "a=1&&b=2" are dropped, and a key with no '=' gets an empty value.
        var pairs = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p =>
            {
                int eq = p.IndexOf('=');
                string rawKey = eq < 0 ? p : p[..eq];
                string rawValue = eq < 0 ? "" : p[(eq + 1)..];

                // Decode first so already-percent-encoded input is not double-encoded.
                string key = AwsUriEncode(Uri.UnescapeDataString(rawKey));
                string value = AwsUriEncode(Uri.UnescapeDataString(rawValue));
                return (key, value);
            })
            .OrderBy(p => p.key, StringComparer.Ordinal)
            .ThenBy(p => p.value, StringComparer.Ordinal);

        // "name=_acme-challenge.example.com&type=TXT&maxitems=1" comes out as
        // "maxitems=1&name=_acme-challenge.example.com&type=TXT".
        return string.Join("&", pairs.Select(p => p.key + "=" + p.value));
    }

    /// <summary>
    /// AWS SigV4 percent-encoding: every byte outside the unreserved set is encoded as %XX with
    /// upper-case hex, space as %20 (never '+'). Encoding is per UTF-8 byte.
    /// </summary>
    internal static string AwsUriEncode(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        // Encoding works on UTF-8 bytes, so "é" becomes "%C3%A9", a space becomes "%20" and "*"
        // becomes "%2A".
        foreach (byte b in Encoding.UTF8.GetBytes(value))
        {
            // The byte-to-char cast is only compared against ASCII ranges, so every byte of 0x80
            // or above is always percent-encoded.
            char c = (char)b;
            bool unreserved =
                (c >= 'A' && c <= 'Z') ||
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                c == '-' || c == '.' || c == '_' || c == '~';

            if (unreserved)
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('%').Append(b.ToString("X2"));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each HMAC is keyed by the previous result, starting from "AWS4" plus the secret. The key
    /// therefore depends on the day's date stamp and must be derived again for each date.
    /// </summary>
    private static byte[] GetSigningKey(string secret, string date, string region, string service)
    {
        byte[] kDate = Hmac(Encoding.UTF8.GetBytes("AWS4" + secret), date);
        byte[] kRegion = Hmac(kDate, region);
        byte[] kService = Hmac(kRegion, service);
        byte[] kSigning = Hmac(kService, "aws4_request");
        return kSigning;
    }

    private static byte[] Hmac(byte[] key, string data) =>
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    /// <summary>
    /// Signature and hashes are lower-case hex, as the SigV4 formats require.
    /// </summary>
    private static string HmacHex(byte[] key, string data) =>
        Convert.ToHexString(Hmac(key, data)).ToLowerInvariant();

    private static string Sha256Hex(string data) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
}
