/*
 * Drives the settings, access-policy and Active Directory endpoints of the real Program over HTTP,
 * each test class with its own fixture server and therefore its own fresh database. Every class
 * signs in the built-in admin once through the first-sign-in path and keeps that cookie-carrying
 * client in a static field, because the default password stops working after the change. Outside
 * systems (SMTP, webhook, syslog, LDAP) are loopback listeners or a local slapd process that the
 * tests start and read back. Tests in a class share server state, so each test sets whatever it
 * depends on before asserting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.Infrastructure;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// System settings, notification channels, SSO providers and diagnostics (J08, J48–J53) through
/// the real Program over HTTP, signed in as the built-in admin. Outside systems are listeners on
/// 127.0.0.1 started by the test.
/// </summary>
public class SettingsJobTests : IClassFixture<ServerStartTests.Server>
{
    /// <summary>
    /// One temp folder for the whole class: the overrides file J48 checks and the log folder J53
    /// writes into both point here.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("teldabex-settings-").FullName;
    /// <summary>
    /// xUnit builds a new class instance per test, and WithWebHostBuilder returns a new factory on
    /// each call, so this static keeps a single derived host whose settings persist from test to
    /// test.
    /// </summary>
    static WebApplicationFactory<Program>? _app;
    /// <summary>
    /// Cached because FirstSignInAsync asserts that the default-password change succeeds, which can
    /// happen only once per database.
    /// </summary>
    static HttpClient? _admin;
    readonly WebApplicationFactory<Program> _server;

    // Overrides file and log folder go to a temp folder, not the project's content root.
    public SettingsJobTests(ServerStartTests.Server server) => _server = _app ??= server.WithWebHostBuilder(b => b
        .UseSetting("TeldaBex:KestrelOverridesPath", Path.Combine(Dir, "appsettings.Kestrel.json"))
        .UseSetting("TeldaBex:LogDirectory", Dir));

    /// <summary>
    /// Each call runs the first sign-in, so call it once per fixture database; the factory client
    /// keeps the session cookie for later requests.
    /// </summary>
    internal static async Task<HttpClient> SignInAdminAsync(WebApplicationFactory<Program> app)
    {
        // The https base address makes every request arrive with the https scheme.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        await ServerStartTests.Server.FirstSignInAsync(client, "Settings-Test-Passw0rd!");
        return client;
    }

    /// <summary>
    /// Lazily signs in on first use; any test in the class may run first.
    /// </summary>
    async Task<HttpClient> Admin() => _admin ??= await SignInAdminAsync(_server);

    [Fact]
    public async Task J08_ManageSsoProviders()
    {
        var c = await Admin();
        // The created provider comes back with its id, and the client secret must not appear
        // anywhere in the response.
        var created = await Json(await c.PostAsJsonAsync("/bff/sso-providers", new
        {
            slug = "corp-oidc", providerType = "GenericOidc", displayName = "Corp", enabled = true,
            authority = "https://127.0.0.1:9/realms/corp", clientId = "teldabex", clientSecret = "oidc-secret",
            scopes = "openid profile", groupClaimName = "groups", defaultRole = "users",
            groupMappings = new[] { new { groupValue = "pki-admins", role = "admins" } }, lifecycleEnabled = false,
        }));
        var id = created.GetProperty("id").GetString();
        Assert.DoesNotContain("oidc-secret", created.ToString());
        // The login hints list enabled providers by slug, so the new provider shows up there right
        // away.
        Assert.Contains("corp-oidc", await c.GetStringAsync("/auth/login-hints"));
        // A second provider with an existing slug is refused with 409, whatever its other fields
        // are.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsJsonAsync("/bff/sso-providers", new
        {
            slug = "corp-oidc", providerType = "GenericOidc", displayName = "Again", authority = "https://127.0.0.1:9/", clientId = "x", clientSecret = "y",
        })).StatusCode);

        // The update turns the provider off; it sends no clientSecret.
        await Json(await c.PutAsJsonAsync($"/bff/sso-providers/{id}", new
        {
            displayName = "Corp SSO", enabled = false, authority = "https://127.0.0.1:9/realms/corp", clientId = "teldabex",
            scopes = "openid", groupClaimName = "groups", defaultRole = "users",
        }));
        var read = await Json(await c.GetAsync($"/bff/sso-providers/{id}"));
        Assert.Equal("Corp SSO", read.GetProperty("displayName").GetString());
        Assert.False(read.GetProperty("enabled").GetBoolean());
        // Once disabled, the provider drops out of the login hints even though it still exists.
        Assert.DoesNotContain("corp-oidc", await c.GetStringAsync("/auth/login-hints"));

        // After deletion the same id reads as 404.
        Assert.True((await c.DeleteAsync($"/bff/sso-providers/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/bff/sso-providers/{id}")).StatusCode);
    }

    [Fact]
    public async Task J48_GeneralSettingsServerTlsAndRestart()
    {
        var c = await Admin();
        // The PUT echoes the saved settings, so the stored log level is read straight from the
        // response.
        Assert.Equal("Warning", (await Json(await c.PutAsJsonAsync("/bff/settings", new { logLevel = "Warning" }))).GetProperty("logLevel").GetString());

        // Both certificate routes swap the live listener certificate at once.
        var holder = _server.Services.GetRequiredService<ServerCertificateHolder>();
        // Null when no leaf is loaded yet; any new certificate then still differs from it.
        var before = holder.Leaf?.Thumbprint;
        await Json(await c.PostAsync("/bff/settings/server/tls/self-signed", null));
        Assert.NotEqual(before, holder.Leaf?.Thumbprint);

        // A 2048-bit RSA self-signed certificate valid from a day ago to 30 days ahead, exported
        // as PKCS#12 under a password, so the upload route has a real PFX to open.
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=console.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pfx = Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, "pfx-pass"));
        // The wrong PFX password is a 400, not a server error.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/bff/settings/server/tls/pfx", new { pfxBase64 = pfx, password = "wrong" })).StatusCode);
        var server = await Json(await c.PostAsJsonAsync("/bff/settings/server/tls/pfx", new { pfxBase64 = pfx, password = "pfx-pass" }));
        // The holder now serves exactly the uploaded certificate; the response's thumbprint is
        // compared ignoring case because hex casing may differ.
        Assert.Equal(cert.Thumbprint, holder.Leaf?.Thumbprint);
        Assert.Equal(cert.Thumbprint, server.GetProperty("certThumbprint").GetString(), ignoreCase: true);

        // Listener settings go to the overrides file the next start reads; one port for both is refused.
        var listener = new { httpPort = 8080, httpsPort = 8080, tlsCertSource = "UploadedPfx", hstsEnabled = true, hstsMaxAgeDays = 0 };
        // httpPort and httpsPort both 8080 is the refused case.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync("/bff/settings/server", listener)).StatusCode);
        // The `with` expression copies the anonymous object with only httpsPort changed, to 8443.
        var saved = await Json(await c.PutAsJsonAsync("/bff/settings/server", listener with { httpsPort = 8443 }));
        // An hstsMaxAgeDays of 0 is saved as 365, as the response shows.
        Assert.Equal(365, saved.GetProperty("hstsMaxAgeDays").GetInt32());
        // The saved listener lands in the overrides file as an HTTPS endpoint on all interfaces at
        // port 8443.
        Assert.Contains("https://0.0.0.0:8443", await File.ReadAllTextAsync(Path.Combine(Dir, "appsettings.Kestrel.json")));

        // On Linux the service cannot restart itself: the operator is told to do it.
        var restart = await c.PostAsync("/bff/settings/server/restart", null);
        // The refusal comes back as 400 with a message that names the manual step.
        Assert.Equal(HttpStatusCode.BadRequest, restart.StatusCode);
        Assert.Contains("manually", await restart.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task J49_OutgoingMailSettingsAndTestMail()
    {
        // Port 0 lets the OS pick a free loopback port; the mail settings below read it back from
        // LocalEndpoint.
        using var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        // Starts serving before the settings are saved so the test mail finds a listener; the task
        // completes with the text of the session.
        var received = ServeOneSmtpSessionAsync(smtp);

        var c = await Admin();
        var saved = await Json(await c.PutAsJsonAsync("/api/admin/mail", new
        {
            provider = "Smtp", fromName = "PKI", fromAddress = "pki@example.test", toAddresses = new[] { " ops@example.test ", "OPS@example.test" },
            smtpHost = "127.0.0.1", smtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port, smtpUseTls = false, smtpPassword = "smtp-secret",
        }));
        Assert.Single(saved.GetProperty("toAddresses").EnumerateArray());
        // The SMTP password is write-only: the response never contains it.
        Assert.DoesNotContain("smtp-secret", saved.ToString());

        // The test mail goes to the given address, not to the saved toAddresses.
        await Json(await c.PostAsJsonAsync("/bff/settings/mail/test", new { toAddress = "admin@example.test" }));
        // Bounded wait, so a mail that never arrives fails the test instead of hanging it.
        var session = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("RCPT TO:<admin@example.test>", session);
        Assert.Contains("Mail Settings Test", session);
        // The audit entry records the old and new from address; the old one is empty, so this
        // assumes no earlier test in this database saved mail settings.
        Assert.Contains("from address '' -> 'pki@example.test'", await c.GetStringAsync("/bff/audit"));

        // A cloud provider without its credentials is refused with the reason, before any token request.
        await Json(await c.PutAsJsonAsync("/api/admin/mail", new { provider = "Google", fromAddress = "pki@example.test", googleClientId = "id" }));
        // With no refresh token saved for Google, the test send fails with 400 and the reason in
        // the body.
        var google = await c.PostAsJsonAsync("/bff/settings/mail/test", new { toAddress = "admin@example.test" });
        Assert.Equal(HttpStatusCode.BadRequest, google.StatusCode);
        Assert.Contains("refresh token", await google.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task J50_WebhookSettingsAndTest()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/hook/");
        listener.Start();
        // The wait for the delivery starts before the test is triggered so the incoming request
        // cannot be missed.
        var delivery = listener.GetContextAsync();

        var c = await Admin();
        var saved = await Json(await c.PutAsJsonAsync("/bff/settings/webhooks", new
        {
            destinations = new[] { new { name = "ops", url = $"http://127.0.0.1:{port}/hook/", secret = "hook-secret", enabled = true } },
        }));
        var id = saved.GetProperty("destinations")[0].GetProperty("id").GetGuid();
        // Left pending on purpose: the listener replies only further down, after reading the
        // delivery, so the test request is awaited after that reply.
        var test = c.PostAsJsonAsync("/bff/settings/webhooks/test", new { destinationId = id });

        var ctx = await delivery.WaitAsync(TimeSpan.FromSeconds(10));
        var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        // The signed text is the timestamp header, a dot, then the raw body exactly as received.
        var signed = ctx.Request.Headers["X-TeldaBex-Timestamp"] + "." + body;
        var signature = ctx.Request.Headers["X-TeldaBex-Signature"];
        ctx.Response.StatusCode = 200;
        ctx.Response.Close();
        // Only now does the test request complete, after the listener has answered 200.
        await Json(await test);

        Assert.Contains("\"eventType\":\"Test\"", body);
        // The expected header is "sha256=" plus the lowercase hex HMAC-SHA256 of that text keyed
        // with the destination secret; case is ignored in the comparison.
        Assert.Equal("sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("hook-secret"), Encoding.UTF8.GetBytes(signed))), signature, ignoreCase: true);
    }

    [Fact]
    public async Task J51_SyslogForwardingAndTest()
    {
        // A UDP socket on a loopback port chosen by the OS acts as the syslog collector.
        using var collector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var c = await Admin();
        await Json(await c.PutAsJsonAsync("/bff/settings/syslog", new
        {
            enabled = true, host = "127.0.0.1", port = ((IPEndPoint)collector.Client.LocalEndPoint!).Port, transport = "Udp", format = "Rfc5424",
        }));
        await Json(await c.PostAsync("/bff/settings/syslog/test", null));
        // One datagram within 10 seconds; an RFC 5424 message opens with its priority in angle
        // brackets, hence the check for "<".
        var datagram = await collector.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.StartsWith("<", Encoding.UTF8.GetString(datagram.Buffer));

        // A port out of range is refused before anything is stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync("/bff/settings/syslog", new { enabled = true, host = "127.0.0.1", port = 70000 })).StatusCode);
    }

    [Fact]
    public async Task J52_AlertRouting()
    {
        var c = await Admin();
        // Takes whichever alert row comes first and flips its sendEmail, so the change shows
        // whatever the seeded value was.
        var row = (await Json(await c.GetAsync("/bff/settings/alerts"))).EnumerateArray().First();
        var flipped = !row.GetProperty("sendEmail").GetBoolean();
        // Only the id and the one flag are sent, which the PUT takes as a partial update of that
        // row.
        await Json(await c.PutAsJsonAsync("/bff/settings/alerts", new { rows = new[] { new { id = row.GetProperty("id").GetGuid(), sendEmail = flipped } } }));
        // Reads the row back by id rather than by position, so list order does not matter.
        var after = (await Json(await c.GetAsync("/bff/settings/alerts"))).EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == row.GetProperty("id").GetGuid());
        Assert.Equal(flipped, after.GetProperty("sendEmail").GetBoolean());
    }

    [Fact]
    public async Task J53_DiagnosticsLogViewerAndSupportBundle()
    {
        var c = await Admin();
        await File.WriteAllLinesAsync(Path.Combine(Dir, "teldabex-web-20260101.log"), Enumerable.Range(1, 30).Select(i => "line " + i));
        var tail = await Json(await c.GetAsync("/bff/settings/logs?lines=5"));
        Assert.Equal(["line 26", "line 27", "line 28", "line 29", "line 30"], tail.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));

        // The support bundle is returned directly as a zip stream that must hold at least one
        // entry.
        var bundle = await c.PostAsync("/bff/support/bundle", null);
        Assert.Equal(HttpStatusCode.OK, bundle.StatusCode);
        using var zip = new System.IO.Compression.ZipArchive(await bundle.Content.ReadAsStreamAsync());
        Assert.NotEmpty(zip.Entries);
    }
}

/// <summary>
/// J10 and the access rules it sets: management IP allowlist with its lockout guard, which proxies
/// are trusted for X-Forwarded-For, blocked addresses and their expiry, and host pinning. Its own
/// server, since these settings change what every later request may do.
/// </summary>
public class SecurityPolicyJobTests : IClassFixture<ServerStartTests.Server>
{
    /// <summary>
    /// This class has its own fixture and database, so the admin goes through the first sign-in
    /// again here.
    /// </summary>
    static HttpClient? _admin;
    readonly ServerStartTests.Server _server;
    public SecurityPolicyJobTests(ServerStartTests.Server server) => _server = server;

    async Task<HttpClient> Admin() => _admin ??= await SettingsJobTests.SignInAdminAsync(_server);

    /// <summary>
    /// The client's own address cannot be set, so the caller's address is carried in
    /// X-Forwarded-For; it counts only while forwarding trusts the sender. Host optionally
    /// overrides the Host header.
    /// </summary>
    static HttpRequestMessage From(string ip, HttpMethod method, string path, object? body = null, string? host = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Forwarded-For", ip);
        if (host is not null) request.Headers.Host = host;
        return request;
    }

    /// <summary>
    /// Password rules stay fixed; only the allowlist switch and its CIDR entries vary between
    /// calls.
    /// </summary>
    static object Policy(bool allowlist, params string[] entries) => new
    {
        minPasswordLength = 12, requireUppercase = true, requireLowercase = true, requireDigit = true, requireSymbol = false,
        managementIpAllowlistEnabled = allowlist, managementIpAllowlist = entries,
    };

    /// <summary>
    /// Forwarding with a limit of one hop, either trusting every proxy or only the named ones.
    /// </summary>
    static object Forwarding(bool trustAll, params string[] proxies) => new
    {
        enabled = true, knownProxies = proxies, knownNetworks = Array.Empty<string>(), forwardLimit = 1, trustAllProxies = trustAll, useForwardedHost = false,
    };

    [Fact]
    public async Task J10_SecurityPolicyForwardedHeadersAndBlockedIps()
    {
        var anonymous = _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        // Policy changes need a signed-in admin.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PutAsJsonAsync("/api/admin/security", Policy(false))).StatusCode);

        var c = await Admin();
        // Trusting all proxies makes X-Forwarded-For the caller's address, which the next request
        // confirms through yourCurrentIp.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync("/api/admin/forwarded-headers", Forwarding(trustAll: true))).StatusCode);
        var seen = await (await c.SendAsync(From("10.20.30.40", HttpMethod.Get, "/api/admin/security"))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("10.20.30.40", seen.GetProperty("yourCurrentIp").GetString());

        // Allowlist: a list that leaves out the caller is refused; once on, other addresses get 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.SendAsync(From("10.20.30.40", HttpMethod.Put, "/api/admin/security", Policy(true, "192.0.2.0/24")))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(From("10.20.30.40", HttpMethod.Put, "/api/admin/security", Policy(true, "10.20.30.0/24")))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.SendAsync(From("10.99.0.1", HttpMethod.Get, "/bff/dashboard"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(From("10.20.30.41", HttpMethod.Get, "/bff/dashboard"))).StatusCode);
        // Switches the allowlist off again from an allowed address so the steps below are not
        // filtered by it.
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(From("10.20.30.40", HttpMethod.Put, "/api/admin/security", Policy(false)))).StatusCode);

        // Blocked addresses: never the caller's own; a block refuses sign-in until it is lifted.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.SendAsync(From("10.20.30.40", HttpMethod.Post, "/api/admin/blocked-ips", new { ipAddress = "10.20.30.40" }))).StatusCode);
        // A 60-minute block on another address; its id is used to lift it below.
        var block = await (await c.SendAsync(From("10.20.30.40", HttpMethod.Post, "/api/admin/blocked-ips", new { ipAddress = "10.7.7.7", durationMinutes = 60 }))).Content.ReadFromJsonAsync<JsonElement>();
        // The password SignInAdminAsync set during the first sign-in.
        var login = new { username = "admin", password = "Settings-Test-Passw0rd!" };
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.SendAsync(From("10.7.7.7", HttpMethod.Post, "/auth/login", login))).StatusCode);
        // The block is lifted through the /bff route; JsonElement.ToString on a string value gives
        // the bare id without quotes.
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/bff/settings/security/blocked-ips/{block.GetProperty("id")}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.SendAsync(From("10.7.7.7", HttpMethod.Post, "/auth/login", login))).StatusCode);
    }

    [Fact]
    public async Task Expired_blocks_untrusted_proxies_and_other_hosts_are_handled_at_their_edges()
    {
        var c = await Admin();
        var anonymous = _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        var login = new { username = "admin", password = "Settings-Test-Passw0rd!" };
        // Set again here because the other test leaves different forwarding settings behind and
        // test order is not fixed.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync("/api/admin/forwarded-headers", Forwarding(trustAll: true))).StatusCode);

        // A block whose expiry has passed neither lists as active nor refuses sign-in.
        using (var scope = _server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IBlockedIpRepository>().AddAsync(new BlockedIpAddress
            {
                IpAddress = "10.8.8.8", IsManual = true, Reason = "expired", ExpiresAt = DateTime.UtcNow.AddMinutes(-1),
            });
        // The default listing shows active blocks only; activeOnly=false also includes expired
        // ones.
        Assert.DoesNotContain("10.8.8.8", await c.GetStringAsync("/api/admin/blocked-ips"));
        Assert.Contains("10.8.8.8", await c.GetStringAsync("/api/admin/blocked-ips?activeOnly=false"));
        // The expired block no longer refuses sign-in.
        Assert.Equal(HttpStatusCode.OK, (await anonymous.SendAsync(From("10.8.8.8", HttpMethod.Post, "/auth/login", login))).StatusCode);

        // X-Forwarded-For counts only from a named proxy: the blocked address it names is refused
        // when 10.0.0.1 relays it, and is not the caller when anyone else sends it.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync("/api/admin/forwarded-headers", Forwarding(trustAll: false))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync("/api/admin/forwarded-headers", Forwarding(false, "10.0.0.1"))).StatusCode);
        // A block with no duration, on the address the forged header names.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/admin/blocked-ips", new { ipAddress = "10.7.7.8" })).StatusCode);
        // Goes through TestServer directly because only there can the connection's remote address
        // be set, which an HttpClient request cannot do.
        Task<HttpContext> SignInVia(string peer) => _server.Server.SendAsync(http =>
        {
            http.Request.Method = "POST";
            http.Request.Scheme = "https";
            http.Request.Path = "/auth/login";
            http.Request.Headers["X-Forwarded-For"] = "10.7.7.8";
            http.Request.ContentType = "application/json";
            var body = JsonSerializer.SerializeToUtf8Bytes(login);
            http.Request.ContentLength = body.Length;
            http.Request.Body = new MemoryStream(body);
            // Marks the request as having a body so the JSON login body is read.
            http.Features.Set<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>(new HasBody());
            http.Connection.RemoteIpAddress = IPAddress.Parse(peer);
        });
        Assert.Equal(StatusCodes.Status403Forbidden, (await SignInVia("10.0.0.1")).Response.StatusCode);
        Assert.Equal(StatusCodes.Status200OK, (await SignInVia("10.0.0.2")).Response.StatusCode);

        // Host pinning: the console answers only to its own name (421), paths agents use stay open.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync("/bff/settings", new { serverUrl = "https://pki.example.test", enforceHostHeaderPinning = true })).StatusCode);
        // The client's default Host is localhost, which no longer matches the server URL, so the
        // console answers 421.
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await c.GetAsync("/bff/dashboard")).StatusCode);
        // The CRL path is exempt from pinning; only the absence of 421 is checked, since the file
        // itself does not exist.
        Assert.NotEqual(HttpStatusCode.MisdirectedRequest, (await c.GetAsync("/crl/none.crl")).StatusCode);
        // The host name matches regardless of letter case.
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(From("10.1.1.1", HttpMethod.Get, "/bff/dashboard", host: "PKI.example.test"))).StatusCode);
        // Pinning is switched off with a request carrying the pinned host, because any localhost
        // request would get 421 at this point.
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(From("10.1.1.1", HttpMethod.Put, "/bff/settings", new { enforceHostHeaderPinning = false }, "pki.example.test"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/bff/dashboard")).StatusCode);
    }

    sealed class HasBody : Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }
}

/// <summary>
/// J37 against Debian's slapd on 127.0.0.1, with a throwaway config and database and the few
/// Active Directory attributes the lookup code queries.
/// </summary>
public class AdDomainJobTests : IClassFixture<ServerStartTests.Server>, IClassFixture<AdDomainJobTests.Slapd>
{
    /// <summary>
    /// Runs a real slapd from a temp folder for the lifetime of the class and removes it
    /// afterwards.
    /// </summary>
    public sealed class Slapd : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("teldabex-slapd-").FullName;
        readonly System.Diagnostics.Process _process;
        /// <summary>
        /// The port slapd is started on below.
        /// </summary>
        public int Port { get; } = FreePort();

        public Slapd()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "db"));
            // Declares the few attribute types and the user and computer classes the directory
            // entries below use.
            File.WriteAllText(Path.Combine(_dir, "ad.schema"), """
                attributetype ( 1.2.840.113556.1.4.221 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SUBSTR caseIgnoreSubstringsMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
                attributetype ( 1.2.840.113556.1.4.8 NAME 'userAccountControl' EQUALITY integerMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.27 SINGLE-VALUE )
                attributetype ( 1.2.840.113556.1.4.619 NAME 'dNSHostName' EQUALITY caseIgnoreMatch SUBSTR caseIgnoreSubstringsMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
                attributetype ( 1.2.840.113556.1.4.363 NAME 'operatingSystem' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
                objectclass ( 1.2.840.113556.1.5.9 NAME 'user' SUP organizationalPerson STRUCTURAL MAY ( sAMAccountName $ userAccountControl ) )
                objectclass ( 1.2.840.113556.1.3.30 NAME 'computer' SUP user STRUCTURAL MAY ( dNSHostName $ operatingSystem ) )
                """);
            var conf = Path.Combine(_dir, "slapd.conf");
            // One mdb database under the test suffix; rootdn and rootpw are the bind DN and
            // password the test registers.
            File.WriteAllText(conf, $"""
                include /etc/ldap/schema/core.schema
                include {_dir}/ad.schema
                pidfile {_dir}/slapd.pid
                modulepath /usr/lib/ldap
                moduleload back_mdb
                database mdb
                suffix "dc=corp,dc=test"
                rootdn "cn=admin,dc=corp,dc=test"
                rootpw bind-secret
                directory {_dir}/db
                """);
            var data = Path.Combine(_dir, "data.ldif");
            // Two OUs: Servers holds WEB01, with a DNS name, and OLD02, without one, which the
            // test expects to be enabled and disabled respectively; Workstations gets 201 bare PC
            // entries, one more than the listing returns.
            File.WriteAllText(data, """
                dn: dc=corp,dc=test
                objectClass: dcObject
                objectClass: organization
                dc: corp
                o: corp

                dn: ou=Servers,dc=corp,dc=test
                objectClass: organizationalUnit
                ou: Servers

                dn: ou=Workstations,dc=corp,dc=test
                objectClass: organizationalUnit
                ou: Workstations

                dn: cn=WEB01,ou=Servers,dc=corp,dc=test
                objectClass: computer
                cn: WEB01
                sn: WEB01
                sAMAccountName: WEB01$
                userAccountControl: 4096
                dNSHostName: web01.corp.test
                operatingSystem: Debian GNU/Linux

                dn: cn=OLD02,ou=Servers,dc=corp,dc=test
                objectClass: computer
                cn: OLD02
                sn: OLD02
                sAMAccountName: OLD02$
                userAccountControl: 4098

                """ + string.Concat(Enumerable.Range(1, 201).Select(i =>
                $"\ndn: cn=PC{i},ou=Workstations,dc=corp,dc=test\nobjectClass: computer\ncn: PC{i}\nsn: PC{i}\n")));
            // slapadd loads the data offline and must finish before slapd opens the same database.
            Run("/usr/sbin/slapadd", $"-f {conf} -l {data}").WaitForExit();
            // -d keeps slapd in the foreground, so this process is the server that Dispose kills.
            _process = Run("/usr/sbin/slapd", $"-d 0 -f {conf} -h ldap://127.0.0.1:{Port}/");
            // Polls for up to 100 × 100 ms, about 10 seconds; if slapd never listens, startup does
            // not fail here.
            for (var i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// True once a TCP connection to the port succeeds; the connection is closed right away.
        /// </summary>
        bool Listening()
        {
            try { using var tcp = new TcpClient("127.0.0.1", Port); return true; } catch (SocketException) { return false; }
        }

        static System.Diagnostics.Process Run(string file, string args) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { RedirectStandardError = true, RedirectStandardOutput = true })!;

        /// <summary>
        /// Stops the server and waits for it to exit before removing the folder it was using.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    readonly ServerStartTests.Server _server;
    readonly Slapd _ldap;
    public AdDomainJobTests(ServerStartTests.Server server, Slapd ldap) => (_server, _ldap) = (server, ldap);

    [Fact]
    public async Task J37_ActiveDirectoryDomainsOverLdap()
    {
        // The single test in this class, on its own database, so the first sign-in is done here
        // directly.
        var c = await SettingsJobTests.SignInAdminAsync(_server);
        var domain = await (await c.PostAsJsonAsync("/bff/ad-domains", new
        {
            name = "corp.test", ldapHost = "127.0.0.1", ldapPort = _ldap.Port, useSsl = false, baseDn = "dc=corp,dc=test",
            bindDn = "cn=admin,dc=corp,dc=test", bindPassword = "bind-secret",
        })).Content.ReadFromJsonAsync<JsonElement>();
        var id = domain.GetProperty("id").GetGuid();
        // The bind password never comes back in the response.
        Assert.DoesNotContain("bind-secret", domain.ToString());

        // The connection test reports its result in the body; the full body serves as the failure
        // message.
        var test = await (await c.PostAsync($"/bff/ad-domains/{id}/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(test.GetProperty("success").GetBoolean(), test.ToString());
        // Only the two OUs directly under the base DN are listed, by name and in this order.
        Assert.Equal(["Servers", "Workstations"], (await c.GetFromJsonAsync<JsonElement>($"/bff/ad-domains/{id}/ous"))
            .EnumerateArray().Select(o => o.GetProperty("name").GetString()));

        // Listing the Servers OU returns its two computers, WEB01 and OLD02.
        var computers = (await c.GetFromJsonAsync<JsonElement>($"/bff/ad-domains/{id}/computers?ou=ou=Servers,dc=corp,dc=test")).EnumerateArray().ToList();
        Assert.Equal(2, computers.Count);
        var web = Assert.Single(computers, m => m.GetProperty("dnsHostName").GetString() == "web01.corp.test");
        Assert.True(web.GetProperty("enabled").GetBoolean());
        // OLD02 has no dNSHostName, which comes back as JSON null, and it is listed as disabled.
        Assert.False(computers.Single(m => m.GetProperty("dnsHostName").ValueKind == JsonValueKind.Null).GetProperty("enabled").GetBoolean());
        // A search for "web" matches WEB01 only; none of the PC entries contain it.
        Assert.Single((await c.GetFromJsonAsync<JsonElement>($"/bff/ad-domains/{id}/computers?search=web")).EnumerateArray());
        // An OU with more computers than the listing's cap gives the first 200, not none.
        Assert.Equal(200, (await c.GetFromJsonAsync<JsonElement>($"/bff/ad-domains/{id}/computers?ou=ou=Workstations,dc=corp,dc=test")).GetArrayLength());

        // A wrong bind password is reported, not thrown.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/bff/ad-domains/{id}", new { bindPassword = "wrong" })).StatusCode);
        // After the PUT changed only the bind password, the connection test fails with success
        // false instead of an error status.
        Assert.False((await (await c.PostAsync($"/bff/ad-domains/{id}/test", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // Deleting returns 204, after which no domains are listed.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/bff/ad-domains/{id}")).StatusCode);
        Assert.Empty((await c.GetFromJsonAsync<JsonElement>("/bff/ad-domains")).EnumerateArray());
    }
}
