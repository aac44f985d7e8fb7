/*
 * Publishes and removes _acme-challenge TXT records in an Azure DNS zone through the Azure Resource
 * Manager REST API, and checks that the configured service principal can reach the zone. Every
 * call first obtains an ARM token with the client-credentials grant from the tenant's Entra ID
 * endpoint. A TXT record set can hold several values (a wildcard and its apex share one name), so
 * publishing reads the set and adds the value, and removal drops only that value, deleting the set
 * once it is empty. Publishing lets exceptions reach the caller, while removal and the connection
 * test catch them and report them instead.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvanex.TeldaBex.Core.Services.Dns;

/// <summary>
/// Azure DNS provider implementation.
/// Uses ARM (api-version 2018-05-01) with a service-principal client secret.
/// </summary>
public sealed class AzureDnsProvider : IDnsProvider
{
    private const string LoginBase  = "https://login.microsoftonline.com";
    private const string ArmBase    = "https://management.azure.com";
    private const string ApiVersion = "2018-05-01";

    private readonly IHttpClientFactory _http;
    private readonly DnsProviderSettings _settings;
    private readonly ILogger<AzureDnsProvider> _logger;

    public DnsProviderType ProviderType => DnsProviderType.AzureDns;

    public AzureDnsProvider(
        IHttpClientFactory http,
        IOptions<DnsProviderSettings> settings,
        ILogger<AzureDnsProvider> logger)
    {
        _http     = http;
        _settings = settings.Value;
        _logger   = logger;
    }

    /// <summary>
    /// Adds the value to the _acme-challenge.&lt;domain&gt; TXT record set (60-second TTL), keeping
    /// any values already there. An existing identical value makes this a no-op.
    /// </summary>
    public async Task PublishChallengeAsync(string domain, string txtValue, CancellationToken ct = default)
    {
        var client = await CreateClientAsync(ct);
        var url    = RecordSetUrl(domain);
        var values = await ReadValuesAsync(client, url, ct);

        if (values.Contains(txtValue))
        {
            _logger.LogInformation("AzureDns: TXT value for _acme-challenge.{Domain} already present; skipping.", domain);
            return;
        }

        values.Add(txtValue);
        _logger.LogInformation("AzureDns: writing TXT record _acme-challenge.{Domain} in zone {Zone}", domain, _settings.AzureZoneName);
        await WriteValuesAsync(client, url, values, ct);
    }

    /// <summary>
    /// Removes only this value; the record set is deleted once no value is left. Never throws.
    /// </summary>
    public async Task RemoveChallengeAsync(string domain, string txtValue, CancellationToken ct = default)
    {
        try
        {
            var client = await CreateClientAsync(ct);
            var url    = RecordSetUrl(domain);
            var values = await ReadValuesAsync(client, url, ct);
            if (!values.Remove(txtValue))
            {
                _logger.LogWarning("AzureDns: TXT value for _acme-challenge.{Domain} not found; nothing to remove.", domain);
                return;
            }

            if (values.Count > 0)
            {
                await WriteValuesAsync(client, url, values, ct);
            }
            else
            {
                var response = await client.DeleteAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                    throw new DnsProviderException(
                        $"AzureDns: failed to delete TXT record set: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(ct)}");
            }

            _logger.LogInformation("AzureDns: removed TXT value for _acme-challenge.{Domain}", domain);
        }
        catch (Exception ex)
        {
            // Cleanup errors are non-fatal — the stale TXT value just needs deleting by hand.
            _logger.LogError(ex, "AzureDns: error removing TXT record for {Domain}; manual cleanup may be needed.", domain);
        }
    }

    /// <summary>
    /// Obtains a token and reads the zone. Never throws.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            var client   = await CreateClientAsync(ct);
            var response = await client.GetAsync($"{ZoneUrl()}?api-version={ApiVersion}", ct);
            if (!response.IsSuccessStatusCode)
                return (false, $"Authenticated, but zone '{_settings.AzureZoneName}' could not be read " +
                               $"({(int)response.StatusCode}). Check the subscription, resource group, zone name and the " +
                               "service principal's DNS Zone Contributor role.");

            return (true, $"Connected. Zone '{_settings.AzureZoneName}' is reachable.");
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

    // ── Helpers ───────────────────────────────────────────────────────────────

    private string ZoneUrl() =>
        $"{ArmBase}/subscriptions/{_settings.AzureSubscriptionId}/resourceGroups/{_settings.AzureResourceGroup}" +
        $"/providers/Microsoft.Network/dnsZones/{_settings.AzureZoneName}";

    /// <summary>
    /// The record set is named relative to the zone: in zone example.com, domain www.example.com gives
    /// _acme-challenge.www and the apex gives _acme-challenge.
    /// </summary>
    private string RecordSetUrl(string domain)
    {
        var zone = (_settings.AzureZoneName ?? "").TrimEnd('.');
        var name = $"_acme-challenge.{domain.TrimEnd('.')}";
        if (name.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
            name = name[..^(zone.Length + 1)];
        else
            throw new DnsProviderException($"AzureDns: '{domain}' is not inside zone '{zone}'.");

        return $"{ZoneUrl()}/TXT/{Uri.EscapeDataString(name)}?api-version={ApiVersion}";
    }

    /// <summary>Reads the set's values; a missing set (404) gives an empty list.</summary>
    private static async Task<List<string>> ReadValuesAsync(HttpClient client, string url, CancellationToken ct)
    {
        var response = await client.GetAsync(url, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return [];
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new DnsProviderException($"AzureDns: TXT record lookup failed: {(int)response.StatusCode} {body}");

        var values = new List<string>();
        foreach (var record in JsonNode.Parse(body)?["properties"]?["TXTRecords"]?.AsArray() ?? [])
            values.Add(string.Concat(record?["value"]?.AsArray().Select(v => v?.GetValue<string>()) ?? []));
        return values;
    }

    private static async Task WriteValuesAsync(HttpClient client, string url, List<string> values, CancellationToken ct)
    {
        var records = new JsonArray();
        foreach (var v in values)
            records.Add(new JsonObject { ["value"] = new JsonArray(v) });
        var body = new JsonObject { ["properties"] = new JsonObject { ["TTL"] = 60, ["TXTRecords"] = records } };

        var response = await client.PutAsync(url,
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        if (!response.IsSuccessStatusCode)
            throw new DnsProviderException(
                $"AzureDns: failed to write TXT record set: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(ct)}");
    }

    /// <summary>
    /// Client-credentials grant for the ARM scope; the returned client carries the Bearer token.
    /// </summary>
    private async Task<HttpClient> CreateClientAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_settings.AzureTenantId) || string.IsNullOrWhiteSpace(_settings.AzureClientId) ||
            string.IsNullOrWhiteSpace(_settings.AzureClientSecret) || string.IsNullOrWhiteSpace(_settings.AzureSubscriptionId) ||
            string.IsNullOrWhiteSpace(_settings.AzureResourceGroup) || string.IsNullOrWhiteSpace(_settings.AzureZoneName))
            throw new DnsProviderException(
                "Azure DNS is not fully configured (tenant, client id, client secret, subscription, resource group and zone are required).");

        var client = _http.CreateClient("AzureDns");
        var tokenResponse = await client.PostAsync(
            $"{LoginBase}/{Uri.EscapeDataString(_settings.AzureTenantId)}/oauth2/v2.0/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"]    = "client_credentials",
                ["client_id"]     = _settings.AzureClientId,
                ["client_secret"] = _settings.AzureClientSecret,
                ["scope"]         = $"{ArmBase}/.default",
            }), ct);
        var tokenBody = await tokenResponse.Content.ReadAsStringAsync(ct);
        if (!tokenResponse.IsSuccessStatusCode)
            throw new DnsProviderException(
                $"AzureDns: authentication failed ({(int)tokenResponse.StatusCode}). Check the tenant, client id and secret.");

        var token = JsonNode.Parse(tokenBody)?["access_token"]?.GetValue<string>()
            ?? throw new DnsProviderException("AzureDns: the token response carried no access_token.");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
