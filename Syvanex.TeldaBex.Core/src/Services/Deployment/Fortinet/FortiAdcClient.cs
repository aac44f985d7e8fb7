/*
 * Wraps an appliance's management REST API for certificate work. FromConfig builds the client,
 * decrypting the stored password and fixing the base address, timeout and JSON Accept header.
 * LoginAsync must run next, because it stores the bearer token as a default header that every
 * later request relies on. Reads go through GetPayloadAsync, which unwraps the response's
 * "payload" member; GetPayloadArrayAsync and Str then turn array rows into records and drop rows
 * without a key. Uploads and PUTs check both the HTTP status and a numeric payload code, since the
 * appliance can report a logical failure with a success status.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

/// <summary>
/// Client for the FortiADC REST API. A client SSL profile serves from a local certificate group.
/// The client lists certificates, certificate groups, client SSL profiles and virtual servers,
/// uploads new, uniquely-named certificates, and re-points group members or the management
/// interface at a certificate.
/// </summary>
public sealed class FortiAdcClient : IDisposable
{
    /// <summary>
    /// Shared by every call. After LoginAsync its default headers carry the bearer token, so one
    /// instance serves one signed-in session.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Null until LoginAsync succeeds. Requests made before then go out with no Authorization
    /// header.
    /// </summary>
    private string? _token;

    /// <summary>
    /// <paramref name="username"/> and <paramref name="password"/> are the credentials to sign in with.
    /// </summary>
    private FortiAdcClient(HttpClient http, string username, string password)
    {
        _http = http;
        _username = username;
        _password = password;
    }

    /// <summary>Build a client for one configured FortiADC target (unlocks its stored password).</summary>
    public static FortiAdcClient FromConfig(FortiAdcDeploymentConfig cfg, IDataProtector protector)
    {
        // The cookie container belongs to this handler alone, so any cookie the appliance sets is
        // sent back only on later requests from this client.
        var handler = new HttpClientHandler
        {
            UseCookies = true,
            CookieContainer = new System.Net.CookieContainer(),
        };
        if (cfg.SkipTlsVerification)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;

        // The timeout is clamped to 10–600 seconds: a configured 0 becomes 10, and 3600 becomes
        // 600.
        var http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{cfg.Host}:{cfg.Port}/"),
            Timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSeconds, 10, 600)),
        };
        http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // A blank stored password is rejected before Unprotect runs, so the caller gets a message
        // naming the missing setting.
        if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
            throw new FortiAdcApiException("No password configured for this FortiADC target — enter one, or select a saved credential.");
        // The protector must have the same purpose as the one that encrypted EncryptedPassword, or
        // Unprotect throws.
        return new FortiAdcClient(http, cfg.Username, protector.Unprotect(cfg.EncryptedPassword));
    }

    /// <summary>POST api/user/login with credentials (JSON fields "username"/"password"). Sets the Bearer token.</summary>
    public async Task LoginAsync(CancellationToken ct = default)
    {
        // The anonymous object serializes to {"username":…,"password":…}. The body is read as text
        // before the status check so that a failure can quote it.
        using var res = await _http.PostAsJsonAsync("api/user/login", new { username = _username, password = _password }, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new FortiAdcApiException($"Login failed (HTTP {(int)res.StatusCode}): {Trim(body)}");

        // A body that is JSON null or lacks "token" gives null here, and the check below catches
        // it; a token that is not a JSON string makes GetValue throw.
        _token = JsonNode.Parse(body)?["token"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(_token))
            throw new FortiAdcApiException("Login returned no token: " + Trim(body));
        // Because this is a default header, every later request on _http carries it, and calling
        // LoginAsync again replaces the token.
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
    }

    /// <summary>List uploaded (system) certificates. GET /api/system_certificate_local; certificates live in payload[].</summary>
    public async Task<IReadOnlyList<FortiAdcCertificate>> ListCertificatesAsync(CancellationToken ct = default)
    {
        // Str returns empty for absent keys, so rows without an "mkey" are dropped, while a
        // missing subject, expiry or fingerprint only stays empty.
        var rows = await GetPayloadArrayAsync("api/system_certificate_local", ct);
        return rows.Select(n => new FortiAdcCertificate(
                Str(n, "mkey"),
                Str(n, "subject"),
                Str(n, "validto"),
                Str(n, "fingerprint")))
            .Where(c => c.Name.Length > 0)
            .ToList();
    }

    /// <summary>List uploaded CA certificates. GET /api/system_certificate_ca.</summary>
    public async Task<IReadOnlyList<FortiAdcCaCertificate>> ListCaCertificatesAsync(CancellationToken ct = default)
    {
        var rows = await GetPayloadArrayAsync("api/system_certificate_ca", ct);
        // Same row handling as ListCertificatesAsync, but no expiry field is read for CA
        // certificates.
        return rows.Select(n => new FortiAdcCaCertificate(
                Str(n, "mkey"),
                Str(n, "subject"),
                Str(n, "fingerprint")))
            .Where(c => c.Name.Length > 0)
            .ToList();
    }

    /// <summary>GET /api/system_certificate_local_cert_group — certificate groups.</summary>
    public async Task<IReadOnlyList<string>> ListCertificateGroupsAsync(CancellationToken ct = default)
    {
        var rows = await GetPayloadArrayAsync("api/system_certificate_local_cert_group", ct);
        // Only the group names are returned; members come from ListGroupMembersAsync, one call per
        // group.
        return rows.Select(n => Str(n, "mkey")).Where(s => s.Length > 0).ToList();
    }

    /// <summary>List a certificate group's members — <c>group_member</c> children, each naming a
    /// LOCAL certificate (api/system_certificate_local_cert_group_child_group_member). <c>mkey</c>
    /// is the member id that keys the per-member PUT.</summary>
    public async Task<IReadOnlyList<FortiAdcCertGroupMember>> ListGroupMembersAsync(
        string group, CancellationToken ct = default)
    {
        // The group name is escaped into the pkey query value, so a name containing a space or '&'
        // stays one parameter.
        var rows = await GetPayloadArrayAsync(
            $"api/system_certificate_local_cert_group_child_group_member?pkey={Uri.EscapeDataString(group)}", ct);
        // Each row's mkey is the member id that SetGroupMemberCertificateAsync needs, so rows
        // without one are dropped.
        return rows.Select(n => new FortiAdcCertGroupMember(group, Str(n, "mkey"), Str(n, "local_cert")))
            .Where(m => m.MemberId.Length > 0).ToList();
    }

    /// <summary>GET /api/load_balance_client_ssl_profile — every client SSL profile. Each one's
    /// <c>local_certificate_group</c> is the certificate group it serves from.</summary>
    public async Task<IReadOnlyList<FortiAdcClientSslProfile>> ListClientSslProfilesAsync(CancellationToken ct = default)
    {
        var rows = await GetPayloadArrayAsync("api/load_balance_client_ssl_profile", ct);
        // Str renders booleans as "1"/"0" and numbers as their JSON text, so _nondeletable matches
        // whether it arrives as "1", 1 or true.
        return rows.Select(n => new FortiAdcClientSslProfile(
                Name: Str(n, "mkey"),
                CertificateGroup: Str(n, "local_certificate_group"),
                // Non-deletable profiles are the appliance's built-in ones.
                Builtin: Str(n, "_nondeletable") == "1"))
            .Where(p => p.Name.Length > 0)
            .ToList();
    }

    /// <summary>GET /api/load_balance_virtual_server — every virtual server's name, address, port, SSL profile and status.</summary>
    public async Task<IReadOnlyList<FortiAdcVirtualServer>> ListVirtualServersAsync(CancellationToken ct = default)
    {
        var rows = await GetPayloadArrayAsync("api/load_balance_virtual_server", ct);
        // Str renders a numeric port such as 443 as "443", so the port is always a string and is
        // empty when absent.
        return rows.Select(n => new FortiAdcVirtualServer(
                Name: Str(n, "mkey"),
                Address: Str(n, "address"),
                Port: Str(n, "port"),
                ClientSslProfile: Str(n, "client_ssl_profile"),
                // A missing status counts as enabled; any value other than "enable" parks the server.
                Enabled: Str(n, "status") is "enable" or ""))
            .Where(v => v.Name.Length > 0)
            .ToList();
    }

    /// <summary>GET /api/system_global — returns the "https-server-cert" (management interface certificate) as it appears in that response.</summary>
    public async Task<string> GetManagementCertificateAsync(CancellationToken ct = default)
    {
        // Returns empty when the payload is missing or not an object, and also when the key is
        // absent.
        var payload = await GetPayloadAsync("api/system_global", ct);
        return payload is JsonObject o ? Str(o, "https-server-cert") : string.Empty;
    }

    /// <summary>GET /api/system_global — the appliance's own hostname. Empty when the appliance
    /// returns no object.</summary>
    public async Task<string> GetHostnameAsync(CancellationToken ct = default)
    {
        // Each call fetches api/system_global again, so calling this and
        // GetManagementCertificateAsync makes two requests.
        var payload = await GetPayloadAsync("api/system_global", ct);
        return payload is JsonObject o ? Str(o, "hostname") : string.Empty;
    }

    /// <summary>
    /// POST /api/upload/certificate_local — multipart form with fields "mkey" (the local certificate's NAME on the appliance),
    /// "type" ("CertKey"), and parts "cert" + "key" (PEM).
    /// </summary>
    public async Task UploadCertificateAsync(string name, string certPem, string keyPem, CancellationToken ct = default)
    {
        // The name serves both as the appliance-side mkey and as the base of the part file names
        // below.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("CertKey"), "type" },
            { new StringContent(name), "mkey" }, // the NAME the new local cert will have on the appliance
        };
        // PEM is ASCII text. Encoding.ASCII would turn any non-ASCII character into '?'.
        var certPart = new ByteArrayContent(Encoding.ASCII.GetBytes(certPem));
        certPart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-x509-ca-cert");
        form.Add(certPart, "cert", $"{name}.crt");

        // The key travels in the same form as the certificate, so the appliance receives both in
        // one request.
        var keyPart = new ByteArrayContent(Encoding.ASCII.GetBytes(keyPem));
        keyPart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-pem-file");
        form.Add(keyPart, "key", $"{name}.key");

        using var res = await _http.PostAsync("api/upload/certificate_local", form, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new FortiAdcApiException($"Certificate upload failed (HTTP {(int)res.StatusCode}): {Trim(body)}");

        // FortiADC returns HTTP 200 even for LOGICAL failures, with the real outcome in the numeric
        // "payload" field: 0 and -169 count as success; a missing payload is an unexpected response.
        var p = JsonNode.Parse(body)?["payload"];
        // A payload that is absent or not a number maps to int.MinValue, which the switch below
        // reports together with the trimmed body. For example, {"payload":-15} yields -15 and the
        // duplicate-name message.
        var code = p is not null && p.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? p.GetValue<int>() : int.MinValue;
        if (code != 0 && code != -169)
        {
            var why = code switch
            {
                -15 => $"A local certificate named '{name}' already exists on the appliance — FortiADC will not " +
                    "overwrite one. Adjust the certificate-name template so each rotation produces a new name.",
                int.MinValue => $"Certificate upload returned an unexpected response: {Trim(body)}",
                _ => $"Certificate upload failed with FortiADC code {code}.",
            };
            throw new FortiAdcApiException(why);
        }
    }

    /// <summary>POST /api/upload/certificate_ca — multipart form with field "type" = "CA",
    /// field "mkey", and part "cert".</summary>
    public async Task UploadCaCertificateAsync(string name, string caCertPem, CancellationToken ct = default)
    {
        // Same shape as UploadCertificateAsync, minus the key part.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("CA"), "type" },
            { new StringContent(name), "mkey" }, // the NAME the new CA will have on the appliance
        };
        var certPart = new ByteArrayContent(Encoding.ASCII.GetBytes(caCertPem));
        certPart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-x509-ca-cert");
        form.Add(certPart, "cert", $"{name}.crt");

        using var res = await _http.PostAsync("api/upload/certificate_ca", form, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new FortiAdcApiException($"CA certificate upload failed (HTTP {(int)res.StatusCode}): {Trim(body)}");

        // FortiADC returns HTTP 200 even for LOGICAL failures, with the real outcome in the body's
        // numeric "payload" field: 0, -15 and -169 count as success; anything else is raised.
        var p = JsonNode.Parse(body)?["payload"];
        var code = p is not null && p.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? p.GetValue<int>() : int.MinValue;
        // Unlike UploadCertificateAsync, -15 does not raise here, so uploading a CA under a name
        // that is already in use returns normally.
        if (code != 0 && code != -15 && code != -169)
        {
            var why = code switch
            {
                int.MinValue => $"CA certificate upload returned an unexpected response: {Trim(body)}",
                _ => $"CA certificate upload failed with FortiADC code {code}.",
            };
            throw new FortiAdcApiException(why);
        }
    }

    /// <summary>PUT a child group member to point it at a LOCAL certificate
    /// (api/system_certificate_local_cert_group_child_group_member).</summary>
    public Task SetGroupMemberCertificateAsync(string group, string memberId, string certificateName,
        CancellationToken ct = default) =>
        PutAsync($"api/system_certificate_local_cert_group_child_group_member?pkey={Uri.EscapeDataString(group)}&mkey={Uri.EscapeDataString(memberId)}",
            new { mkey = memberId, local_cert = certificateName },
            $"certificate group '{group}' member '{memberId}'", ct);

    /// <summary>PUT api/system_global with "https-server-cert".</summary>
    public Task SetManagementCertificateAsync(string certificateName, CancellationToken ct = default) =>
        PutAsync("api/system_global", new Dictionary<string, string> { ["https-server-cert"] = certificateName },
            "the management certificate", ct);

    /// <summary>
    /// Shared PUT for the set-cert mutations: surfaces a non-success body and the FortiADC
    /// <c>{"payload":N,"status":"success"}</c> envelope's logical codes (0 = success).
    /// </summary>
    private async Task PutAsync(string path, object body, string what, CancellationToken ct)
    {
        // The body is serialized as JSON. SetManagementCertificateAsync passes a dictionary
        // because the key "https-server-cert" cannot be written as an anonymous-type member.
        using var res = await _http.PutAsJsonAsync(path, body, ct);
        var responseBody = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new FortiAdcApiException($"Setting {what} failed (HTTP {(int)res.StatusCode}): {Trim(responseBody)}");
        // Only a numeric payload other than 0 raises here; an absent or non-numeric payload counts
        // as success. For example, {"payload":-1,"status":"success"} gives "failed with FortiADC
        // code -1".
        if (JsonNode.Parse(responseBody)?["payload"] is JsonNode p && p.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && p.GetValue<int>() is var code && code != 0)
            throw new FortiAdcApiException($"Setting {what} failed with FortiADC code {code}.");
    }

    /// <summary>GET a path and return its un-enveloped "payload" node (null when there is none).</summary>
    private async Task<JsonNode?> GetPayloadAsync(string path, CancellationToken ct)
    {
        // Any non-success status throws with the path and the trimmed body. A successful body that
        // is not valid JSON makes Parse throw.
        using var res = await _http.GetAsync(path, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new FortiAdcApiException($"GET {path} failed (HTTP {(int)res.StatusCode}): {Trim(body)}");
        // Returns null when the body is JSON null or has no "payload" member; callers treat that
        // as empty.
        return JsonNode.Parse(body)?["payload"];
    }

    /// <summary>GET a path whose payload is an array of objects.</summary>
    private async Task<IReadOnlyList<JsonObject>> GetPayloadArrayAsync(string path, CancellationToken ct)
    {
        var payload = await GetPayloadAsync(path, ct);
        // A payload that is not an array gives an empty list, and non-object elements such as
        // nulls or strings are skipped, so callers never see an error for these shapes.
        return payload is JsonArray arr ? arr.OfType<JsonObject>().ToList() : Array.Empty<JsonObject>();
    }

    /// <summary>Read a string property from a JsonObject, trimmed (numbers/bools rendered too).</summary>
    private static string Str(JsonObject o, string key)
    {
        // An absent key and an explicit JSON null both give an empty string, which the list
        // filters above rely on.
        if (!o.TryGetPropertyValue(key, out var node) || node is null) return string.Empty;
        // Strings are trimmed, numbers keep their JSON text (8443 → "8443"), true and false become
        // "1" and "0", and objects and arrays give empty.
        return node.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => node.GetValue<string>().Trim(),
            System.Text.Json.JsonValueKind.Number => node.ToJsonString(),
            System.Text.Json.JsonValueKind.True => "1",
            System.Text.Json.JsonValueKind.False => "0",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Bodies longer than 500 characters after trimming are cut to 500 plus an ellipsis, so a
    /// 2,000-character error page adds 501 characters to the message. A null input gives an empty
    /// string.
    /// </summary>
    private static string Trim(string s) => (s ?? string.Empty).Trim() is { Length: > 500 } t
        ? t[..500] + "…" : (s ?? string.Empty).Trim();

    /// <summary>
    /// The HttpClient was built over the handler, and disposing it also disposes that handler and
    /// its cookie container.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
