/*
 * Reads an Ivanti appliance's identity and physical interfaces over its REST API for a deployment
 * config. DiscoverAsync unprotects the stored password and builds an HttpClient.
 * IvantiRestAuth.AuthenticateAsync then replaces that client's Authorization header with one
 * carrying the API key, so it must run before any read. Next come the system-information read and
 * the port-to-node map, then one request per mapped port. The identity and port-map reads log and
 * swallow their errors, giving nulls or an empty map. A failing interface read is rethrown, so
 * that one port fails the whole discovery.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>One interface gathered from an Ivanti appliance snapshot.</summary>
/// <param name="Kind">Role on the appliance: Internal, External or Management.</param>
/// <param name="IpAddress">The interface IP address, when present.</param>
/// <param name="Enabled">Whether the port is enabled.</param>
/// <param name="VirtualPorts">The virtual ports configured on the port, if any.</param>
public sealed record IvantiInterfaceInfo(
    string Kind,
    string? IpAddress,
    bool Enabled,
    IReadOnlyList<string> VirtualPorts);

/// <summary>Structured description of an Ivanti appliance's reachable interfaces.</summary>
public sealed record IvantiDiscoveryResult(
    string? Version,
    string? Hostname,
    string? Model,
    IReadOnlyList<IvantiInterfaceInfo> Interfaces);

/// <summary>Read-only discovery of an Ivanti appliance's interfaces.</summary>
public interface IIvantiDiscoveryService
{
    /// <summary>
    /// Takes the serialized deployment config as JSON and returns whatever identity fields and
    /// interfaces the appliance exposes.
    /// </summary>
    Task<IvantiDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default);
}

/// <summary>Connects to an Ivanti appliance's REST API to discover its interfaces and virtual ports.</summary>
internal sealed class IvantiDiscoveryService : IIvantiDiscoveryService
{
    // Ivanti's REST port-to-node path segments, paired with the role each one holds.
    private static readonly (string Kind, string PortToken)[] PhysicalPorts =
    {
        ("Internal", "internal-port"),
        ("External", "external-port"),
        ("Management", "management-port"),
    };

    /// <summary>
    /// Unprotect only succeeds for payloads protected under the same purpose string, so the purpose
    /// passed in the constructor must match the one used when the password was stored.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ILogger<IvantiDiscoveryService> _logger;

    public IvantiDiscoveryService(IDataProtectionProvider dp, ILogger<IvantiDiscoveryService> logger)
    {
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    public async Task<IvantiDiscoveryResult> DiscoverAsync(string configJson, CancellationToken ct = default)
    {
        var ivanti = DeploymentConfigSerializer.Deserialize<IvantiConnectSecureDeploymentConfig>(configJson);
        var password = _protector.Unprotect(ivanti.EncryptedPassword); // throws on a corrupt blob

        // No trailing slash here, because every request path appended later begins with "/".
        var baseUrl = $"https://{ivanti.Host}:{ivanti.Port}";
        var handler = new HttpClientHandler();
        if (ivanti.SkipTlsVerification)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        // The clamp keeps the per-request timeout between 15 and 120 seconds: a configured 5
        // becomes 15, 300 becomes 120, and 30 stays 30.
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(ivanti.TimeoutSeconds, 15, 120)),
        };

        // A non-null message means sign-in failed and is surfaced as an InvalidOperationException.
        // On null, the client now sends the API key on every later request.
        var authError = await IvantiRestAuth.AuthenticateAsync(client, ivanti, password, ct);
        if (authError != null)
            throw new InvalidOperationException(authError);

        // Identity is best effort: any failure here yields nulls rather than an exception.
        var (version, hostname, model) = await ReadIdentityAsync(client, baseUrl, ct);
        var nodes = await ReadPortNodesAsync(client, baseUrl, ct);

        var interfaces = new List<IvantiInterfaceInfo>();
        // The order of PhysicalPorts fixes the order of Interfaces: Internal, then External, then
        // Management. If the network read failed, nodes is empty and the result has no interfaces.
        foreach (var (kind, portToken) in PhysicalPorts)
        {
            if (!nodes.TryGetValue(portToken, out var nodeName))
                continue; // platform doesn't have this physical port
            // Ports are read one after another. An exception from any of them propagates out of
            // DiscoverAsync and discards the interfaces already collected.
            interfaces.Add(await ReadInterfaceAsync(client, baseUrl, kind, portToken, nodeName, ct));
        }

        return new IvantiDiscoveryResult(version, hostname, model, interfaces);
    }

    /// <summary>
    /// A missing property nulls only its own field, while a non-success status or any exception
    /// nulls all three.
    /// </summary>
    private async Task<(string?, string?, string?)> ReadIdentityAsync(HttpClient client, string baseUrl, CancellationToken ct)
    {
        try
        {
            using var resp = await client.GetAsync(baseUrl + "/api/v1/system/system-information", ct);
            if (!resp.IsSuccessStatusCode)
                return (null, null, null);

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;

            string? version = null;
            if (root.TryGetProperty("software-inventory", out var inv)
                && inv.TryGetProperty("software", out var soft))
            {
                version = Str(soft, "version");
            }

            string? hostname = null, model = null;
            if (root.TryGetProperty("system-information", out var info))
            {
                hostname = Str(info, "host-name");
                model = Str(info, "hardware-model");
            }

            return (version, hostname, model);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ivanti discovery: could not read system-information");
            return (null, null, null);
        }
    }

    /// <summary>
    /// Reads port-to-node assignments from the appliance's <c>network</c> configuration.
    /// For each physical port, the array of the same name at the top level is scanned and
    /// the first item carrying a non-empty <c>node</c> gives the node for that port.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadPortNodesAsync(HttpClient client, string baseUrl, CancellationToken ct)
    {
        // The keys are the port tokens from PhysicalPorts, which DiscoverAsync uses again to look
        // up each port.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var resp = await client.GetAsync(baseUrl + "/api/v1/configuration/system/network", ct);
            if (!resp.IsSuccessStatusCode)
                return result;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            foreach (var (_, token) in PhysicalPorts)
            {
                // A token that is absent or not an array leaves that port unmapped, so
                // DiscoverAsync skips it.
                if (!doc.RootElement.TryGetProperty(token, out var arr) || arr.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var item in arr.EnumerateArray())
                {
                    var node = Str(item, "node");
                    if (!string.IsNullOrWhiteSpace(node))
                    {
                        result[token] = node;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Entries added before the failure stay in the returned map, so a mid-parse error can
            // still yield a partial mapping.
            _logger.LogDebug(ex, "Ivanti discovery: could not list network ports");
        }
        return result;
    }

    /// <summary>
    /// The node parameter receives the port token used as a path segment, and nodeName is the node
    /// found for it. Without a settings object, the defaults are a null IP, enabled set to true and
    /// no virtual ports.
    /// </summary>
    private async Task<IvantiInterfaceInfo> ReadInterfaceAsync(
        HttpClient client,
        string baseUrl,
        string kind,
        string node,
        string nodeName,
        CancellationToken ct)
    {
        string? ip = null;
        var enabled = true;
        var vports = new List<string>();

        try
        {
            // Only nodeName is escaped, so a name such as "node 1" becomes "node%201". The port
            // token is inserted as it stands.
            var path = $"{baseUrl}/api/v1/configuration/system/network/{node}/{Uri.EscapeDataString(nodeName)}";
            using var resp = await client.GetAsync(path, ct);
            // A non-success status throws HttpRequestException here; the catch below logs it as a
            // warning and rethrows.
            resp.EnsureSuccessStatusCode();
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var root = doc.RootElement;

                if (root.TryGetProperty("settings", out var settings) && settings.ValueKind == JsonValueKind.Object)
                {
                    ip = Str(settings, "ip-address");
                    var state = Str(settings, "is-enabled");
                    // A missing or blank is-enabled leaves the port enabled. Any other value turns
                    // it off unless it equals "enabled" ignoring case, so "disabled" gives false.
                    if (!string.IsNullOrWhiteSpace(state))
                        enabled = state.Equals("enabled", StringComparison.OrdinalIgnoreCase);
                }

                if (root.TryGetProperty("virtual-ports", out var vroot)
                    && vroot.ValueKind == JsonValueKind.Object
                    && vroot.TryGetProperty("virtual-port", out var list)
                    && list.ValueKind == JsonValueKind.Array)
                {
                    // For object entries the name is taken from name, then node, then pname.
                    // Entries that are neither strings nor objects, or that carry none of these,
                    // are skipped.
                    foreach (var v in list.EnumerateArray())
                    {
                        // Virtual-port entries are either plain strings or objects carrying the name.
                        var name = v.ValueKind == JsonValueKind.String
                            ? v.GetString()
                            : (Str(v, "name") ?? Str(v, "node") ?? Str(v, "pname"));
                        if (!string.IsNullOrWhiteSpace(name))
                            vports.Add(name);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ivanti discovery: could not read {Node}/{NodeName}", node, nodeName);
            throw;
        }

        return new IvantiInterfaceInfo(kind, ip, enabled, vports);
    }

    /// <summary>
    /// ValueKind is checked first because TryGetProperty throws on non-object elements. Numbers,
    /// JSON null and missing properties all return null.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
    {
        if (obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String)
            return v.GetString();
        return null;
    }
}
