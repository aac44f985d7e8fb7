/*
 * Deploys certificates to a Sophos firewall through its XML API. FromConfig builds the HttpClient
 * and decrypts the stored password. Every call then goes through PostAsync, which wraps the
 * request in a Login block and posts it as multipart form data, with any PEM files as extra parts.
 * PostAsync also checks the login status before returning the parsed response. The upload and
 * binding methods read their outcome from the entity's Status element via EntityStatus.
 * GetWebAdminSettingsAsync returns the current binding and ports, which
 * SetWebAdminCertificateAsync takes back as arguments because one update writes all four fields.
 */
using System.Net.Http;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Sophos;

/// <summary>Error from the Sophos Firewall XML API.</summary>
public sealed class SophosApiException(int code, string message) : Exception(message)
{
    /// <summary>
    /// Status code reported by the appliance, or 0 for failures raised locally, such as a failed
    /// login, an unparsable response or a missing status.
    /// </summary>
    public int Code { get; } = code;
}

/// <summary>
/// Snapshot of the Sophos Firewall's admin WebAdminSettings, fetched before applying a
/// deployment so a restore point can be written.
/// </summary>
public sealed record SophosWebAdminSettings(string Certificate, int HttpsPort, int UserPortalHttpsPort, int VpnPortalHttpsPort);

/// <summary>
/// Talks to a Sophos XG Firewall through its XML API (<c>/webconsole/APIController</c>):
/// <c>UploadCertificate</c> for the key+cert bundle, <c>add CertificateAuthority</c> for
/// the CA chain, and <c>get/set AdminSettings.WebAdminSettings</c> for the web admin's
/// certificate binding — one SET carries both the cert binding and the HTTPS ports.
/// </summary>
public sealed class SophosApiClient : IDisposable
{
    /// <summary>
    /// The decrypted password is kept because every request repeats the login; no session is held
    /// between calls.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _username;
    private readonly string _password;

    private SophosApiClient(HttpClient http, string baseUrl, string username, string password)
    {
        _http = http;
        _baseUrl = baseUrl;
        _username = username;
        _password = password;
    }

    public static SophosApiClient FromConfig(SophosFirewallDeploymentConfig cfg, IDataProtector protector)
    {
        var handler = new HttpClientHandler();
        if (cfg.SkipTlsVerification)
            // Opt-in for appliances with a self-signed management cert.
            handler.ServerCertificateCustomValidationCallback = static (_, _, _, _) => true;

        // The timeout is clamped to 10–600 seconds, so 5 becomes 10 and 900 becomes 600.
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSeconds, 10, 600))
        };

        if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
            throw new SophosApiException(0, "No password configured for this Sophos Firewall target — enter one, or select a saved credential.");
        // Unprotect throws if the value was not protected by a matching protector, so a foreign or
        // corrupted value fails here.
        string password = protector.Unprotect(cfg.EncryptedPassword);
        string baseUrl = $"https://{cfg.Host}:{cfg.Port}/webconsole/APIController";
        return new SophosApiClient(http, baseUrl, cfg.Username, password);
    }

    public void Dispose() => _http.Dispose();

    // ── transport ────────────────────────────────────────────────────────────

    /// Posts a multipart <c>reqxml</c> body (login-prefixed automatically) plus optional
    /// file-upload parts, and returns the parsed &lt;Response&gt; element after verifying
    /// the login succeeded.
    private async Task<XElement?> PostAsync(string innerXml, IReadOnlyDictionary<string, string>? files, CancellationToken ct)
    {
        // Username and password are XML-escaped, so characters like & or < cannot break the
        // request document.
        string reqXml = $"<Request><Login><Username>{XmlEscape(_username)}</Username>" +
                        $"<Password>{XmlEscape(_password)}</Password></Login>{innerXml}</Request>";
        using var content = new MultipartFormDataContent
        {
            { new StringContent(reqXml), "reqxml" }
        };
        // Each file part uses its key as both form field and file name, matching the file names
        // referenced inside the request XML.
        if (files is not null)
            foreach (var (name, data) in files)
                content.Add(new StringContent(data), name, name);

        using var resp = await _http.PostAsync(_baseUrl, content, ct);
        // A non-success HTTP status throws HttpRequestException before the body is read.
        resp.EnsureSuccessStatusCode();

        string xml = await resp.Content.ReadAsStringAsync(ct);
        XElement root;
        // Empty, malformed or root-less bodies all end as SophosApiException with code 0.
        try { root = XDocument.Parse(xml).Root ?? throw new InvalidOperationException("empty response"); }
#pragma warning disable CA1031 // any parse fault becomes a domain exception, never rethrown raw
        catch (Exception ex)
            { throw new SophosApiException(0, "Could not parse the appliance's response: " + ex.Message); }
#pragma warning restore CA1031

        // A missing Login or status element yields an empty string, which fails the check below
        // with the no-status message.
        string loginStatus = root.Element("Login")?.Element("status")?.Value ?? "";
        if (!loginStatus.Contains("Successful", StringComparison.OrdinalIgnoreCase))
            throw new SophosApiException(0, "Login failed: " + (loginStatus.Length > 0 ? loginStatus : "no login status in response"));

        return root;
    }

    /// Pulls an entity's <c>Status</c> ({code, text}) out of a <c>Get</c>/<c>Set</c>
    /// response, e.g. <c>Get.Certificate.Status</c> or <c>Set.CertificateAuthority.Status</c>.
    private static (int Code, string Text)? EntityStatus(XElement root, string entityTag)
    {
        var status = root.Element(entityTag)?.Element("Status");
        if (status is null) return null;
        // A missing or non-numeric code attribute becomes -1, which never equals 200, so every
        // caller treats it as failure.
        return (int.TryParse(status.Attribute("code")?.Value, out int c) ? c : -1, status.Value);
    }

    /// <summary>
    /// SecurityElement.Escape replaces &amp;, &lt;, &gt;, " and ' with XML entities.
    /// </summary>
    private static string XmlEscape(string s) => System.Security.SecurityElement.Escape(s) ?? s;

    // ── certificate upload ───────────────────────────────────────────────────

    /// Imports the full key+cert bundle as a <c>Certificate</c> (PEM): tries an add,
    /// and if the appliance reports that the certificate already exists, repeats the
    /// upload as an update.
    public async Task<(bool Created, bool Updated, string Message)> UploadCertificateAsync(
        string name, string certPem, string? keyPem, CancellationToken ct)
    {
        // The cert and key parts share one sanitized stem, so a name "Admin cert 2" gives
        // Admin-cert-2.pem and Admin-cert-2.key.
        string certFile = SanitizeFileStem(name) + ".pem";
        var files = new Dictionary<string, string> { [certFile] = certPem };
        // Stays empty when no key is given, so the request carries only the certificate file.
        string keyField = "";
        if (keyPem is not null)
        {
            string keyFile = SanitizeFileStem(name) + ".key";
            files[keyFile] = keyPem;
            keyField = $"<PrivateKeyFile>{keyFile}</PrivateKeyFile>";
        }

        // The add and update requests differ only in the operation attribute, and both send the
        // same files.
        static string buildXml(string operation, string name, string certFile, string keyField) =>
            $"<Set operation=\"{operation}\"><Certificate transactionid=\"\">" +
            $"<Name>{XmlEscape(name)}</Name><Action>UploadCertificate</Action>" +
            $"<CertificateFormat>pem</CertificateFormat><CertificateFile>{certFile}</CertificateFile>{keyField}</Certificate></Set>";

        var root = await PostAsync(buildXml("add", name, certFile, keyField), files, ct);
        var status = EntityStatus(root!, "Certificate") ?? throw new SophosApiException(0, "No Certificate status in the appliance's response.");
        // Both success paths report Created as true; only the update path also sets Updated, which
        // lets callers tell an overwrite apart.
        if (status.Code == 200) return (true, false, status.Text);

        // Only an "already exists" failure is retried, as an update of the same upload.
        if (!IsAlreadyExists(status.Text)) throw new SophosApiException(status.Code, status.Text);

        // Any failure of the update, including a second already-exists reply, throws with the
        // appliance's code.
        root = await PostAsync(buildXml("update", name, certFile, keyField), files, ct);
        status = EntityStatus(root!, "Certificate") ?? throw new SophosApiException(0, "No Certificate status in the appliance's response.");
        if (status.Code != 200) throw new SophosApiException(status.Code, status.Text);
        return (true, true, status.Text);
    }

    /// Uploads a CA certificate (PEM) as a CertificateAuthority object.
    /// "Already exists" is reported as success with AlreadyExisted set.
    public async Task<(bool Created, bool AlreadyExisted, string Message)> UploadCaCertificateAsync(
        string name, string caCertPem, CancellationToken ct)
    {
        string certFile = SanitizeFileStem(name) + ".pem";
        var files = new Dictionary<string, string> { [certFile] = caCertPem };
        string innerXml =
            $"<Set operation=\"add\"><CertificateAuthority transactionid=\"\">" +
            $"<Name>{XmlEscape(name)}</Name><Format>PEM</Format><CACertFile>{certFile}</CACertFile>" +
            "</CertificateAuthority></Set>";

        var root = await PostAsync(innerXml, files, ct);
        var status = EntityStatus(root!, "CertificateAuthority") ?? throw new SophosApiException(0, "No CertificateAuthority status in the appliance's response.");
        if (status.Code == 200) return (true, false, status.Text);
        // Unlike certificates, an existing CA is not updated: Created is false and AlreadyExisted
        // is true.
        if (IsAlreadyExists(status.Text)) return (false, true, status.Text);
        throw new SophosApiException(status.Code, status.Text);
    }

    /// <summary>
    /// Decides by a case-insensitive substring of the status text, not by the status code.
    /// </summary>
    internal static bool IsAlreadyExists(string message) =>
        message.Contains("already exists", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The firewall's existing admin-cert binding and port values, for pre-deployment snapshot.
    /// </summary>
    public async Task<SophosWebAdminSettings> GetWebAdminSettingsAsync(CancellationToken ct)
    {
        var root = await PostAsync("<Get><AdminSettings></AdminSettings></Get>", null, ct);
        // Both AdminSettings and WebAdminSettings must be present; if either is missing, the call
        // throws with code 0.
        var wa = root!.Element("AdminSettings")?.Element("WebAdminSettings")
                 ?? throw new SophosApiException(0, "Could not read WebAdminSettings from the appliance.");
        // An absent or non-integer tag falls back to the given default, so a blank HTTPSport
        // yields 4444.
        static int Port(XElement wa, string tag, int fallback) =>
            int.TryParse(wa.Element(tag)?.Value, out int v) ? v : fallback;
        // A missing Certificate element gives an empty name rather than an error.
        return new SophosWebAdminSettings(
            Certificate: wa.Element("Certificate")?.Value ?? "",
            HttpsPort: Port(wa, "HTTPSport", 4444),
            UserPortalHttpsPort: Port(wa, "UserPortalHTTPSPort", 4443),
            VpnPortalHttpsPort: Port(wa, "VPNPortalHTTPSPort", 443));
    }

    /// <summary>
    /// Sets the web admin certificate to the named certificate; the three port
    /// arguments are sent along unchanged so a non-default port configuration
    /// isn't clobbered while only the cert is being swapped.
    /// </summary>
    public async Task SetWebAdminCertificateAsync(
        string certificateName, int httpsPort, int userPortalHttpsPort, int vpnPortalHttpsPort, CancellationToken ct)
    {
        string innerXml =
            "<Set operation=\"update\"><AdminSettings><WebAdminSettings>" +
            $"<Certificate>{XmlEscape(certificateName)}</Certificate>" +
            $"<HTTPSport>{httpsPort}</HTTPSport>" +
            $"<UserPortalHTTPSPort>{userPortalHttpsPort}</UserPortalHTTPSPort>" +
            $"<VPNPortalHTTPSPort>{vpnPortalHttpsPort}</VPNPortalHTTPSPort>" +
            "</WebAdminSettings></AdminSettings></Set>";
        var root = await PostAsync(innerXml, null, ct);
        // The status is read from the AdminSettings element, the entity that was set, directly
        // under the response root; if it is absent, the call throws with code 0.
        var status = EntityStatus(root!, "AdminSettings") ?? throw new SophosApiException(0, "No status in the appliance's response to the WebAdminSettings update.");
        if (status.Code != 200) throw new SophosApiException(status.Code, status.Text);
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    /// A filesystem-safe stem for the multipart part name / referenced file name:
    /// letters, digits, '-' and '_' are kept, everything else becomes '-'.
    internal static string SanitizeFileStem(string name) =>
        new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray());
}
