using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

/// <summary>
/// HTTPS client for a LoadMaster's XML Configuration API. One instance per deployment.
/// HTTP 200 replies carry the real outcome in <c>&lt;Response stat="..."&gt;</c>; anything other
/// than 200 is raised as an API error.
///
/// TLS: a LoadMaster administrative certificate is routinely self-signed, so the observed thumbprint
/// is recorded on every request and the connection can be validated against that thumbprint instead
/// of a CA chain.
/// </summary>
public sealed class KempClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly ThumbprintHolder _observed;

    /// <summary>Set after the first request.</summary>
    public string? LastServerThumbprint => _observed.Value;

    /// <summary>
    /// The thumbprint this target is pinned to (pinned TLS mode only). Used to explain a rejected
    /// connection when the appliance presents a different administrative certificate.
    /// </summary>
    private readonly string? _pinnedThumbprint;

    private KempClient(HttpClient http, Uri baseUri, ThumbprintHolder observed, string? pinnedThumbprint)
    {
        _http = http;
        _base = baseUri;
        _observed = observed;
        _pinnedThumbprint = pinnedThumbprint;
    }

    public static KempClient FromConfig(KempLoadMasterDeploymentConfig cfg, IDataProtector protector)
    {
        var observed = new ThumbprintHolder();

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                if (cert is not null)
                    observed.Value = cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);

                return cfg.TlsMode switch
                {
                    KempTlsMode.SystemTrust => errors == System.Net.Security.SslPolicyErrors.None,
                    KempTlsMode.Insecure => true,
                    _ => string.IsNullOrWhiteSpace(cfg.PinnedThumbprintSha256)
                        ? errors == System.Net.Security.SslPolicyErrors.None
                        : string.Equals(observed.Value, cfg.PinnedThumbprintSha256, StringComparison.OrdinalIgnoreCase),
                };
            },
        };

        if (cfg.AuthMode == KempAuthMode.ClientCertificate)
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedClientCertPfx))
                throw new InvalidOperationException("A client certificate is required for client-certificate authentication.");

            var pfx = Convert.FromBase64String(protector.Unprotect(cfg.EncryptedClientCertPfx));
            var pass = string.IsNullOrWhiteSpace(cfg.EncryptedClientCertPassword)
                ? string.Empty
                : protector.Unprotect(cfg.EncryptedClientCertPassword);

            var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(
                pfx, pass, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
            handler.ClientCertificates.Add(cert);
        }

        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };

        if (cfg.AuthMode == KempAuthMode.Basic)
        {
            if (string.IsNullOrWhiteSpace(cfg.Username) || string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
                throw new InvalidOperationException("Username and password are required for Basic authentication.");

            var password = protector.Unprotect(cfg.EncryptedPassword);
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cfg.Username}:{password}"));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
        }

        return new KempClient(http, new Uri($"https://{cfg.Host}:{cfg.Port}"), observed,
            cfg.TlsMode == KempTlsMode.Pinned && !string.IsNullOrWhiteSpace(cfg.PinnedThumbprintSha256)
                ? cfg.PinnedThumbprintSha256
                : null);
    }

    private async Task<XElement> CallAsync(string path, byte[]? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(_base, path));
        if (body is not null)
        {
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        HttpResponseMessage resp;

        try
        {
            resp = await _http.SendAsync(req, ct);
        }
        catch (HttpRequestException ex) when (
            _pinnedThumbprint is not null &&
            _observed.Value is not null &&
            !string.Equals(_observed.Value, _pinnedThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            // The appliance presented a certificate other than the pinned one. Say which
            // thumbprints disagree instead of surfacing a bare transport error.
            throw new KempApiException(null,
                $"The appliance's administrative certificate does not match this target's pinned " +
                $"thumbprint, so the connection was rejected. Pinned {Truncate(_pinnedThumbprint, 16)}…, " +
                $"but {_base.Host} presented {Truncate(_observed.Value, 16)}…. This is expected after the " +
                $"admin certificate is replaced (including by a TeldaBex deployment scoped to the " +
                $"management interface): update the pinned thumbprint on the target, or switch it to " +
                $"system trust. Underlying error: {ex.Message}");
        }

        using (resp)
        {

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new KempAuthException("Authentication to the LoadMaster failed (HTTP 401).");

        var text = await resp.Content.ReadAsStringAsync(ct);

        XDocument doc;

        try
        {
            doc = XDocument.Parse(text);
        }
        catch (Exception ex)
        {
            throw new KempApiException(null, $"LoadMaster returned a non-XML response (HTTP {(int)resp.StatusCode}): {Truncate(text, 300)}. {ex.Message}");
        }

        var root = doc.Root ?? throw new KempApiException(null, "Empty response from LoadMaster.");

        var stat = (string?)root.Attribute("stat");

        if (stat != "200")
        {
            var error = root.Element("Error")?.Value?.Trim();
            throw new KempApiException(stat, string.IsNullOrWhiteSpace(error) ? $"LoadMaster call failed (stat={stat ?? "?"})." : error);
        }

        return root;

        }
    }

    /// <summary>Pulls the <c>Data</c> payload out of a successful response.</summary>
    private static XElement? DataOf(XElement root)
        => root.Element("Success")?.Element("Data") ?? root.Element("Data");

    /// <summary>
    /// Reads a scalar configuration parameter. The API returns it as a child element named after
    /// the parameter with the value as content, e.g. <c>&lt;Success&gt;&lt;Data&gt;&lt;admincert&gt;Name&lt;/admincert&gt;&lt;/Data&gt;&lt;/Success&gt;</c>.
    /// </summary>
    public async Task<string> GetParamAsync(string param, CancellationToken ct = default)
    {
        var root = await CallAsync($"/access/get?param={Uri.EscapeDataString(param)}", null, ct);
        var data = DataOf(root);

        if (data is null) return string.Empty;

        var child = data.Elements().FirstOrDefault(e =>
            string.Equals(e.Name.LocalName, param, StringComparison.OrdinalIgnoreCase));

        return (child?.Value ?? data.Value).Trim();
    }

    public async Task<IReadOnlyList<KempVirtualService>> ListVirtualServicesAsync(CancellationToken ct = default)
    {
        var root = await CallAsync("/access/listvs", null, ct);
        var list = new List<KempVirtualService>();

        foreach (var e in root.Descendants("VS"))
        {
            var masterVsId = (string?)e.Element("MasterVSID");

            list.Add(new KempVirtualService(
                Index: ParseInt(e.Element("Index")?.Value),
                Address: (string?)e.Element("VSAddress") ?? "",
                Port: ParseInt(e.Element("VSPort")?.Value),
                Protocol: ((string?)e.Element("Protocol") ?? "").Trim(),
                NickName: ((string?)e.Element("NickName") ?? "").Trim(),
                SslEnabled: string.Equals(((string?)e.Element("SSLAcceleration") ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase),
                CertFile: ((string?)e.Element("CertFile") ?? "").Trim(),
                Status: ((string?)e.Element("Status") ?? "").Trim(),
                IsSubVs: !string.IsNullOrWhiteSpace(masterVsId) && masterVsId.Trim() != "0"));
        }

        return list;
    }

    public async Task<IReadOnlyList<string>> ListCertificatesAsync(CancellationToken ct = default)
    {
        var root = await CallAsync("/access/listcert", null, ct);
        var data = DataOf(root);

        if (data is null) return Array.Empty<string>();

        var names = new List<string>();

        foreach (var c in data.Elements("cert"))
        {
            var name = c.Element("name")?.Value ?? c.Value;
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
        }

        return names;
    }

    /// <summary>
    /// Uploads a PKCS#12 as a Local Certificate. addcert sends the raw file body, so the password
    /// travels as a query parameter rather than a multipart form part. Pass <paramref name="replace"/>
    /// to overwrite a certificate of the same name, so renewals can reuse the name and keep the
    /// operator's bindings.
    /// </summary>
    public async Task AddCertificateAsync(string identifier, byte[] fileBytes, string pfxPassword, bool replace, CancellationToken ct = default)
    {
        var url = $"/access/addcert?cert={Uri.EscapeDataString(identifier)}&replace={(replace ? 1 : 0)}";
        if (!string.IsNullOrEmpty(pfxPassword)) url += $"&password={Uri.EscapeDataString(pfxPassword)}";
        await CallAsync(url, fileBytes, ct);
    }

    /// <summary>
    /// One APIv2 command. The outcome code is carried in the JSON body; a 401 from the
    /// HTTP layer itself means the credentials were rejected outright.
    /// </summary>
    private async Task<(int code, string message, string raw)> CallV2Async(
        Dictionary<string, object?> body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "/accessv2"))
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        using var resp = await _http.SendAsync(req, ct);

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new KempAuthException("Authentication to the LoadMaster failed (HTTP 401).");

        var raw = await resp.Content.ReadAsStringAsync(ct);

        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(raw);
            var code = (int?)node?["code"] ?? (int)resp.StatusCode;
            var message = node?["message"]?.ToString() ?? "";
            return (code, message, raw);
        }
        catch
        {
            // Non-JSON answer: report no outcome code so the caller falls back to v1.
            return (0, $"non-JSON response (HTTP {(int)resp.StatusCode})", raw);
        }
    }

    /// <summary>Names of the Local Certificates marked as intermediate CA certificates.</summary>
    public async Task<IReadOnlyList<string>> ListIntermediatesAsync(CancellationToken ct = default)
    {
        var (code, msg, raw) = await CallV2Async(new() { ["cmd"] = "listintermediate" }, ct);

        if (code == 200) return IntermediateNamesFromJson(raw);

        // Fall back to the v1 command, which answers in XML.
        try
        {
            var root = await CallAsync("/access/listintermediate", null, ct);

            // v1 wraps the answer in Success/Data; only leaf elements carrying a name are kept.
            return (DataOf(root) ?? root).Descendants()
                .Where(d => !d.HasElements && NameKeys.Contains(d.Name.LocalName))
                .Select(d => d.Value.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not KempAuthException)
        {
            throw new KempApiException(null, $"listintermediate: APIv2 answered {code} \"{msg}\"; v1 answered \"{ex.Message}\"");
        }
    }

    /// <summary>
    /// Element/property names that, on a LoadMaster certificate-listing record (XML or JSON),
    /// carry the certificate name.
    /// </summary>
    private static readonly HashSet<string> NameKeys = new(StringComparer.OrdinalIgnoreCase) { "name", "cert", "intermediate", "certname", "id" };

    /// <summary>
    /// Collects certificate names from a JSON answer without assuming the array is at the top
    /// level: the command's output is read from <c>data</c> when present, otherwise from the
    /// whole document.
    ///
    /// Both <c>{"data": ["A", "B"]}</c> and <c>{"data": [{"listintermediate": ["A", "B"]}]}</c>
    /// are read; in objects, names are taken from the keys that carry them and any other value
    /// is searched further.
    /// </summary>
    internal static IReadOnlyList<string> IntermediateNamesFromJson(string json)
    {
        var names = new List<string>();

        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(json)?["data"] ?? System.Text.Json.Nodes.JsonNode.Parse(json);
            Collect(node);
        }
        catch
        {
            // Malformed body: the caller treats "nothing found" as an ordinary outcome.
        }

        void Collect(System.Text.Json.Nodes.JsonNode? n)
        {
            switch (n)
            {
                case System.Text.Json.Nodes.JsonObject o:
                    foreach (var kv in o)
                    {
                        if (NameKeys.Contains(kv.Key) && kv.Value is System.Text.Json.Nodes.JsonValue v &&
                            v.TryGetValue<string>(out var nameText) && !string.IsNullOrWhiteSpace(nameText))
                            names.Add(nameText.Trim());
                        else
                            Collect(kv.Value);
                    }
                    break;

                case System.Text.Json.Nodes.JsonArray a:
                    foreach (var child in a)
                    {
                        if (child is System.Text.Json.Nodes.JsonValue sv && sv.TryGetValue<string>(out var s) &&
                            !string.IsNullOrWhiteSpace(s))
                            names.Add(s.Trim());
                        else
                            Collect(child);
                    }
                    break;
            }
        }

        return names;
    }

    /// <summary>
    /// Installs an intermediate certificate. An "already exists" answer is raised as a
    /// <see cref="KempApiException"/> carrying that message, so callers can treat it as success.
    /// </summary>
    public async Task AddIntermediateAsync(string name, byte[] pem, CancellationToken ct = default)
    {
        var (code, msg, raw) = await CallV2Async(new() { ["cmd"] = "addintermediate", ["cert"] = name, ["data"] = Convert.ToBase64String(pem) }, ct);

        if (code == 200) return;

        // Surface "already exists" distinctly so callers can treat idempotency as success.
        if (msg.Contains("exist", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("uplicat", StringComparison.OrdinalIgnoreCase))
            throw new KempApiException(code.ToString(), msg);

        try
        {
            // Fall back to the v1 command, which takes the PEM as the request body.
            await CallAsync($"/access/addintermediate?cert={Uri.EscapeDataString(name)}", pem, ct);
        }
        catch (KempApiException ex) when (ex.Message.Contains("exist", StringComparison.OrdinalIgnoreCase))
        {
            throw; // still "already installed" — let the caller treat it as a success
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not KempAuthException)
        {
            throw new KempApiException(code.ToString(), $"addintermediate: APIv2 answered {code} \"{msg}\" ({Truncate(raw, 200)}); v1 answered \"{ex.Message}\"");
        }
    }

    /// <summary>false means the certificate still has a virtual service bound to it.</summary>
    public async Task<bool> DeleteCertificateAsync(string identifier, CancellationToken ct = default)
    {
        try
        {
            await CallAsync($"/access/delcert?cert={Uri.EscapeDataString(identifier)}", null, ct);
            return true;
        }
        catch (KempApiException ex) when (ex.Message.Contains("still associated", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
    }

    /// <summary>
    /// Reads which certificate is currently installed as the LoadMaster's own HTTPS identity.
    /// Returns null when the value is empty or reports that no admin certificate is installed.
    /// </summary>
    public async Task<string?> GetAdminCertificateAsync(CancellationToken ct = default)
    {
        var value = (await GetParamAsync("admincert", ct))?.Trim();

        if (string.IsNullOrWhiteSpace(value)) return null;

        return value.Contains("No Admin Certificate", StringComparison.OrdinalIgnoreCase) ? null : value;
    }

    /// <summary>
    /// Installs the named Local Certificate as the LoadMaster's administrative certificate by
    /// setting the <c>admincert</c> parameter.
    /// </summary>
    public async Task SetAdminCertificateAsync(string identifier, CancellationToken ct = default)
    {
        await CallAsync($"/access/set?param=admincert&value={Uri.EscapeDataString(identifier)}", null, ct);
    }

    /// <summary>Attach (or replace) the SSL certificate on an existing virtual service.</summary>
    public async Task BindCertificateAsync(int vsIndex, string certFile, CancellationToken ct = default)
    {
        await CallAsync($"/access/modvs?vs={vsIndex}&certfile={Uri.EscapeDataString(certFile)}", null, ct);
    }

    private static int ParseInt(string? s) => int.TryParse(s?.Trim(), out var v) ? v : 0;

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    public void Dispose() => _http.Dispose();

    private sealed class ThumbprintHolder
    {
        public string? Value;
    }
}

public sealed record KempVirtualService(
    int Index,
    string Address,
    int Port,
    string Protocol,
    string NickName,
    bool SslEnabled,
    string CertFile,
    string Status,
    bool IsSubVs);
