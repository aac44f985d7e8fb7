/*
 * Runs the console's /auth and related /bff endpoints end to end against AuthServer, a
 * ServerStartTests.Server with a startup filter and an in-process identity provider added. Client
 * gives every HttpClient a random 10.x.x.x address in X-Client-Ip, which ClientAddress writes into
 * the connection before the app's pipeline runs. This way address-based blocks and limits hit only
 * one test client. Admin performs the first sign-in once per fixture, and User creates fresh
 * console accounts through the admin route, so tests share one server but not accounts. Passkey
 * and OIDC flows are driven by the Authenticator and IdentityProvider classes.
 */
using System.Formats.Cbor;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using OtpNet;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The /auth jobs through the real Program: sign-in, own account, password recovery, TOTP,
/// passkeys, OIDC sign-in and user administration. Each client gets its own client address
/// (header X-Client-Ip), so the per-address rate limit and login block are per test client.
/// </summary>
public class AuthJobTests : IClassFixture<AuthJobTests.AuthServer>
{
    /// <summary>
    /// One fixture instance serves all tests in the class, which xUnit runs one after another, so
    /// AdminReady records once that the admin's first sign-in has happened.
    /// </summary>
    public sealed class AuthServer : ServerStartTests.Server
    {
        public bool AdminReady;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.ConfigureServices(s =>
            {
                // Registered as a startup filter so its middleware wraps the app's own pipeline.
                s.AddSingleton<IStartupFilter, ClientAddress>();
                // The identity provider's discovery, JWKS and token endpoints answer in-process.
                s.ConfigureAll<OpenIdConnectOptions>(o => o.BackchannelHttpHandler = Idp);
            });
        }
    }

    /// <summary>
    /// Overwrites RemoteIpAddress from X-Client-Ip before calling next(app), so every middleware
    /// the app adds sees the test's address. Requests without the header keep the test server's
    /// address, and a header that is not an IP address makes IPAddress.Parse throw.
    /// </summary>
    sealed class ClientAddress : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((http, nextMiddleware) =>
            {
                if (http.Request.Headers.TryGetValue("X-Client-Ip", out var ip))
                    http.Connection.RemoteIpAddress = IPAddress.Parse(ip!);
                return nextMiddleware(http);
            });
            next(app);
        };
    }

    /// <summary>
    /// Pw has 19 characters including a digit, so it also meets the stricter policy of the
    /// password-policy test (14 characters and a digit).
    /// </summary>
    const string Pw = "Auth-Test-Passw0rd!";
    readonly AuthServer _server;

    public AuthJobTests(AuthServer server) => _server = server;

    HttpClient Client()
    {
        // Redirects are not followed, so OIDC tests can read Location headers; the https base
        // address lets cookies marked Secure be kept and sent.
        var c = _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        // Gives a random address 10.a.b.c with a and b in 0–255 and c in 1–254, because
        // Random.Next excludes its upper bound.
        c.DefaultRequestHeaders.Add("X-Client-Ip", $"10.{Random.Shared.Next(256)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}");
        return c;
    }

    static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// code is sent as null when absent, as for accounts without MFA.
    /// </summary>
    static Task<HttpResponseMessage> Login(HttpClient c, string user, string pw, string? code = null) =>
        c.PostAsJsonAsync("/auth/login", new { username = user, password = pw, code });

    async Task<HttpClient> Admin()
    {
        var c = Client();
        // Only the first call in a fixture sets up the admin account with Pw; later calls just
        // sign in.
        if (!_server.AdminReady)
        {
            await ServerStartTests.Server.FirstSignInAsync(c, Pw);
            _server.AdminReady = true;
        }
        Assert.Equal(HttpStatusCode.OK, (await Login(c, "admin", Pw)).StatusCode);
        return c;
    }

    /// <summary>A new console user made through the admin route, and a client signed in as it.</summary>
    async Task<(HttpClient Client, Guid Id, string Name)> User(string role = "admins", string? email = null)
    {
        // "u" plus ten hex digits of a new Guid, such as u3f9a0c12b7, so each test gets an unused
        // name.
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var created = await (await Admin()).PostAsJsonAsync("/auth/admin/users", new { username = name, password = Pw, displayName = name, role, email });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var c = Client();
        Assert.Equal(HttpStatusCode.OK, (await Login(c, name, Pw)).StatusCode);
        // The id comes from the body of the 201 create response.
        return (c, (await Json(created)).GetProperty("id").GetGuid(), name);
    }

    /// <summary>
    /// Each call resolves from a new scope, so scoped services such as repositories can be used
    /// outside a request.
    /// </summary>
    T Service<T>(Func<IServiceProvider, T> get) => get(_server.Services.CreateScope().ServiceProvider);

    [Fact]
    public async Task J01_AdminPasswordLoginLogoutAndWhoami()
    {
        var (c, _, name) = await User();
        var me = await Json(await c.GetAsync("/auth/me"));
        Assert.Equal(name, me.GetProperty("username").GetString());
        Assert.Equal("admins", me.GetProperty("role").GetString());

        // The second session is taken before logout so its cookie can be replayed afterwards.
        var cookie = await SessionCookie(name);
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/auth/me")).StatusCode);
        // Logout revokes every session of the user server-side, not only this browser's cookie.
        var replay = _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), HandleCookies = false });
        // With cookie handling off, the header set here is the only cookie sent.
        replay.DefaultRequestHeaders.Add("Cookie", cookie);
        Assert.Equal(HttpStatusCode.Unauthorized, (await replay.GetAsync("/auth/me")).StatusCode);
    }

    /// <summary>A second sign-in's cookie, taken as a browser would hold it.</summary>
    async Task<string> SessionCookie(string name)
    {
        var login = await Login(Client(), name, Pw);
        // Keeps the name=value part of each Set-Cookie header; for example, "a=1; path=/; secure"
        // becomes "a=1". The parts are then joined into one Cookie header value.
        return string.Join("; ", login.Headers.GetValues("Set-Cookie").Select(v => v.Split(';')[0]));
    }

    [Fact]
    public async Task J02_OwnAccountPasswordProfileAndEmail()
    {
        var (c, _, name) = await User();
        // The address is sent with spaces around it and comes back trimmed.
        Assert.Equal("me@example.test", (await Json(await c.PostAsJsonAsync("/auth/profile/email", new { email = " me@example.test " }))).GetProperty("email").GetString());
        Assert.Equal("me@example.test", (await Json(await c.GetAsync("/auth/profile"))).GetProperty("email").GetString());

        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/auth/change-password", new { currentPassword = Pw, newPassword = "Changed-Passw0rd!" })).StatusCode);
        // The session that changed the password stays signed in, while the old password no longer
        // signs in anywhere.
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(Client(), name, Pw)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(Client(), name, "Changed-Passw0rd!")).StatusCode);
    }

    [Fact]
    public async Task J03_SelfServicePasswordRecovery()
    {
        using var smtp = new SmtpListener();
        var settings = Service(sp => sp.GetRequiredService<ISystemSettingsRepository>());
        // Mail goes by plain SMTP to the local listener.
        await settings.SaveMailSettingsAsync(new MailSettings
        {
            Provider = MailProvider.Smtp, SmtpHost = "127.0.0.1", SmtpPort = smtp.Port, SmtpUseTls = false, FromAddress = "teldabex@example.test",
        }, "test");
        var system = await settings.GetAsync();
        // ServerUrl is set for the link in the mail, and the test reads the reset token out of
        // that link.
        system.ServerUrl = "teldabex.example.test";
        await settings.SaveAsync(system);
        var (_, _, name) = await User(email: "reset@example.test");

        var anon = Client();
        // The identifier differs in case from the stored address yet still finds the account.
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/auth/forgot-password", new { identifier = "Reset@Example.test" })).StatusCode);
        // WaitAsync gives up after 20 seconds if no message reached the listener.
        var mail = await smtp.Message.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("RCPT TO:<reset@example.test>", mail);
        // Takes the token from the reset-password?token= query in the mail body; the pattern
        // allows letters, digits, underscore and hyphen.
        var token = Regex.Match(mail, @"reset-password\?token=([A-Za-z0-9_-]+)").Groups[1].Value;

        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/auth/reset-password", new { token, newPassword = "Recovered-Passw0rd!" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(Client(), name, "Recovered-Passw0rd!")).StatusCode);
        // The link works once.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/auth/reset-password", new { token, newPassword = "Another-Passw0rd!" })).StatusCode);
    }

    [Fact]
    public async Task J04_TotpMfaEnrolmentSignInAndDisable()
    {
        var (c, _, name) = await User();
        var secret = (await Json(await c.PostAsync("/auth/mfa/setup", null))).GetProperty("secret").GetString()!;
        // OtpNet's Totp with its defaults computes the current code from the Base32 secret the
        // setup call returned.
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        var confirm = await Json(await c.PostAsJsonAsync("/auth/mfa/confirm", new { code = totp.ComputeTotp() }));
        Assert.Equal(10, confirm.GetProperty("recoveryCodes").GetArrayLength());
        Assert.True((await Json(await c.GetAsync("/auth/mfa/status"))).GetProperty("enabled").GetBoolean());

        var second = Client();
        // A right password on an MFA account only reports mfaRequired and leaves the client signed
        // out, as the /auth/me call shows.
        Assert.True((await Json(await Login(second, name, Pw))).GetProperty("mfaRequired").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync("/auth/me")).StatusCode);
        // trustBrowser makes this client's browser trusted for later password-only sign-ins.
        Assert.Equal(HttpStatusCode.OK, (await second.PostAsJsonAsync("/auth/login", new { username = name, password = Pw, code = totp.ComputeTotp(), trustBrowser = true })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("/bff/dashboard")).StatusCode);
        // The trusted browser skips the code until the user forgets trusted browsers (from any browser).
        Assert.Equal(name, (await Json(await Login(second, name, Pw))).GetProperty("username").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsync("/auth/mfa/trusted-browsers/forget", null)).StatusCode);
        // After the forget call from the first client, this client is asked for a code again.
        Assert.True((await Json(await Login(second, name, Pw))).GetProperty("mfaRequired").GetBoolean());
        // A recovery code stands in for the app once.
        var recovery = confirm.GetProperty("recoveryCodes")[0].GetString();
        // A recovery code goes in the code field in place of a TOTP code, and the same code is
        // refused on its second use.
        Assert.Equal(HttpStatusCode.OK, (await Login(Client(), name, Pw, recovery)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(Client(), name, Pw, recovery)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/auth/mfa/disable", new { password = Pw })).StatusCode);
        // With MFA disabled, a password-only login returns the full user, role included.
        Assert.Equal("admins", (await Json(await Login(Client(), name, Pw))).GetProperty("role").GetString());
    }

    // ── Passkeys: the test is a software authenticator (P-256, attestation "none") ──

    sealed class Authenticator
    {
        /// <summary>
        /// The authenticator's P-256 key: its public half goes into the attested credential data
        /// and its private half signs assertions.
        /// </summary>
        readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// Settable, so a second Authenticator can reuse another's credential id with a different
        /// key.
        /// </summary>
        public byte[] CredentialId = RandomNumberGenerator.GetBytes(16);
        /// <summary>
        /// Signature counter, raised before each use, so the first authenticator data carries 1.
        /// </summary>
        uint _count;

        /// <summary>
        /// SHA-256 of the relying party id localhost; it starts every authenticator data.
        /// </summary>
        static readonly byte[] RpIdHash = SHA256.HashData("localhost"u8.ToArray());

        static byte[] ClientData(string type, JsonElement options) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type, challenge = options.GetProperty("challenge").GetString(), origin = "https://localhost", crossOrigin = false,
        });

        byte[] AuthData(bool attested)
        {
            // Per WebAuthn, flag byte 0x05 means user present and user verified; 0x45 also sets
            // attested credential data, used for registration.
            var data = new List<byte>(RpIdHash) { (byte)(attested ? 0x45 : 0x05) };
            // Reverse turns BitConverter's little-endian bytes (on little-endian hosts) into the
            // big-endian counter WebAuthn expects.
            data.AddRange(BitConverter.GetBytes(++_count).Reverse());
            if (!attested) return data.ToArray();
            // Attested credential data: 16 zero bytes as the AAGUID, then the credential id length
            // as two big-endian bytes (0, 16), then the id itself.
            data.AddRange(new byte[16]);
            data.AddRange(new[] { (byte)0, (byte)CredentialId.Length });
            data.AddRange(CredentialId);
            var p = _key.ExportParameters(false);
            // COSE key for an EC2 key on P-256 with algorithm ES256 (-7) and the x and y
            // coordinates, written in CTAP2 canonical CBOR.
            var cose = new CborWriter(CborConformanceMode.Ctap2Canonical);
            cose.WriteStartMap(5);
            cose.WriteInt32(1); cose.WriteInt32(2);
            cose.WriteInt32(3); cose.WriteInt32(-7);
            cose.WriteInt32(-1); cose.WriteInt32(1);
            cose.WriteInt32(-2); cose.WriteByteString(p.Q.X);
            cose.WriteInt32(-3); cose.WriteByteString(p.Q.Y);
            cose.WriteEndMap();
            data.AddRange(cose.Encode());
            return data.ToArray();
        }

        public JsonElement Attest(JsonElement options)
        {
            // Attestation format "none" with an empty statement, so there is no attestation chain
            // to check.
            var att = new CborWriter(CborConformanceMode.Ctap2Canonical);
            att.WriteStartMap(3);
            att.WriteTextString("fmt"); att.WriteTextString("none");
            att.WriteTextString("attStmt"); att.WriteStartMap(0); att.WriteEndMap();
            att.WriteTextString("authData"); att.WriteByteString(AuthData(true));
            att.WriteEndMap();
            return JsonSerializer.SerializeToElement(new AuthenticatorAttestationRawResponse
            {
                Id = System.Buffers.Text.Base64Url.EncodeToString(CredentialId), RawId = CredentialId, Type = PublicKeyCredentialType.PublicKey,
                Response = new AuthenticatorAttestationRawResponse.AttestationResponse
                {
                    AttestationObject = att.Encode(), ClientDataJson = ClientData("webauthn.create", options),
                },
            });
        }

        public JsonElement Assert(JsonElement options, Guid userId)
        {
            var authData = AuthData(false);
            var clientData = ClientData("webauthn.get", options);
            // The signature covers the authenticator data followed by the SHA-256 of the client
            // data JSON, in DER form as ES256 assertions use.
            var signature = _key.SignData([.. authData, .. SHA256.HashData(clientData)], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return JsonSerializer.SerializeToElement(new AuthenticatorAssertionRawResponse
            {
                Id = System.Buffers.Text.Base64Url.EncodeToString(CredentialId), RawId = CredentialId, Type = PublicKeyCredentialType.PublicKey,
                Response = new AuthenticatorAssertionRawResponse.AssertionResponse
                {
                    AuthenticatorData = authData, ClientDataJson = clientData, Signature = signature, UserHandle = userId.ToByteArray(),
                },
            });
        }
    }

    async Task<Authenticator> RegisterPasskey(HttpClient c)
    {
        var authenticator = new Authenticator();
        // The options call returns a ceremonyId, which the verify call must echo along with the
        // attestation built from the same options.
        var begin = await Json(await c.PostAsync("/auth/mfa/passkey/register/options", null));
        var verify = await c.PostAsJsonAsync("/auth/mfa/passkey/register/verify", new
        {
            ceremonyId = begin.GetProperty("ceremonyId").GetGuid(), attestationResponse = authenticator.Attest(begin.GetProperty("options")), deviceLabel = "key",
        });
        Assert.Equal(HttpStatusCode.OK, verify.StatusCode);
        return authenticator;
    }

    [Fact]
    public async Task J06_PasskeyRegistrationAndManagement()
    {
        var (c, _, _) = await User();
        await RegisterPasskey(c);
        var list = await Json(await c.GetAsync("/auth/mfa/passkey/list"));
        var id = list[0].GetProperty("id").GetGuid();
        Assert.Equal("key", list[0].GetProperty("deviceLabel").GetString());
        Assert.True((await Json(await c.GetAsync("/auth/mfa/status"))).GetProperty("enabled").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync($"/auth/mfa/passkey/{id}/rename", new { label = "laptop" })).StatusCode);
        Assert.Equal("laptop", (await Json(await c.GetAsync("/auth/mfa/passkey/list")))[0].GetProperty("deviceLabel").GetString());
        // Another user cannot remove it.
        var (other, _, _) = await User();
        // Another user's attempt to delete this passkey gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await other.DeleteAsync($"/auth/mfa/passkey/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/auth/mfa/passkey/{id}")).StatusCode);
        Assert.Equal(0, (await Json(await c.GetAsync("/auth/mfa/passkey/list"))).GetArrayLength());
        // Removing the only passkey leaves MFA disabled.
        Assert.False((await Json(await c.GetAsync("/auth/mfa/status"))).GetProperty("enabled").GetBoolean());
    }

    async Task<HttpResponseMessage> PasskeyLogin(HttpClient c, string name, Guid id, Authenticator key)
    {
        // Assertion options are requested by username, and the verify call sends the password as
        // well.
        var begin = await Json(await c.PostAsJsonAsync("/auth/mfa/passkey/assertion/options", new { username = name }));
        return await c.PostAsJsonAsync("/auth/mfa/passkey/assertion/verify", new
        {
            username = name, password = Pw, ceremonyId = begin.GetProperty("ceremonyId").GetGuid(),
            assertionResponse = key.Assert(begin.GetProperty("options"), id),
        });
    }

    [Fact]
    public async Task J05_PasskeyLogin()
    {
        var (c, id, name) = await User();
        var key = await RegisterPasskey(c);

        var browser = Client();
        // The password login reports hasPasskey for the account.
        Assert.True((await Json(await Login(browser, name, Pw))).GetProperty("hasPasskey").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await PasskeyLogin(browser, name, id, key)).StatusCode);
        Assert.Equal(name, (await Json(await browser.GetAsync("/auth/me"))).GetProperty("username").GetString());
        // Another authenticator's signature over the same credential id is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PasskeyLogin(Client(), name, id, new Authenticator { CredentialId = key.CredentialId })).StatusCode);
    }

    // ── OIDC: an identity provider answering in-process (discovery, JWKS, token endpoint) ──

    static readonly IdentityProvider Idp = new();

    /// <summary>
    /// Answers every backchannel request of the OIDC handler by path: discovery, JWKS, and anything
    /// else as the token endpoint. The test sets Nonce, Subject and Email before each sign-in, and
    /// they are copied into the ID token.
    /// </summary>
    sealed class IdentityProvider : HttpMessageHandler
    {
        const string Issuer = "https://idp.example.test";
        /// <summary>
        /// One RSA key with key id k1 signs the ID tokens and is published in the JWKS, so their
        /// signatures validate against it.
        /// </summary>
        readonly RsaSecurityKey _key = new(RSA.Create(2048)) { KeyId = "k1" };
        public string? Nonce, Subject, Email;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The token's audience, teldabex, equals the clientId that J07 registers; the nonce
            // must be the one taken from the challenge.
            object body = request.RequestUri!.AbsolutePath switch
            {
                "/.well-known/openid-configuration" => new Dictionary<string, object>
                {
                    ["issuer"] = Issuer, ["authorization_endpoint"] = Issuer + "/authorize", ["token_endpoint"] = Issuer + "/token",
                    ["end_session_endpoint"] = Issuer + "/logout",
                    ["jwks_uri"] = Issuer + "/jwks", ["response_types_supported"] = new[] { "code" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                },
                "/jwks" => new { keys = new[] { JsonWebKeyConverter.ConvertFromRSASecurityKey(_key) } },
                _ => new
                {
                    access_token = "at", token_type = "Bearer", expires_in = 300,
                    id_token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
                    {
                        Issuer = Issuer, Audience = "teldabex", Expires = DateTime.UtcNow.AddMinutes(5),
                        Claims = new Dictionary<string, object> { ["sub"] = Subject!, ["email"] = Email!, ["nonce"] = Nonce! },
                        SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256),
                    }),
                },
            };
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(body) });
        }
    }

    [Fact]
    public async Task J07_SsoOidcLogin()
    {
        // A random slug keeps this provider apart from others on the shared server.
        var slug = "idp-" + Guid.NewGuid().ToString("N")[..8];
        var create = await (await Admin()).PostAsJsonAsync("/bff/sso-providers", new
        {
            slug, providerType = 0, displayName = "Test IdP", enabled = true, authority = "https://idp.example.test",
            clientId = "teldabex", clientSecret = "secret", scopes = "openid email", groupClaimName = "groups", defaultRole = "approvers",
            groupMappings = Array.Empty<object>(), lifecycleEnabled = false,
        });
        Assert.Equal(HttpStatusCode.OK, create.StatusCode);

        var browser = Client();
        // The anonymous login-hints call must list the new provider's slug.
        Assert.Contains((await Json(await browser.GetAsync("/auth/login-hints"))).GetProperty("ssoProviders").EnumerateArray(), p => p.GetProperty("slug").GetString() == slug);
        Idp.Subject = "sub-" + slug;
        Idp.Email = slug + "@example.test";
        // A successful callback redirects to /.
        Assert.Equal("/", (await OidcSignIn(browser, slug)).Headers.Location?.ToString());
        var me = await Json(await browser.GetAsync("/auth/me"));
        // The signed-in account uses the email claim as username and gets the provider's
        // defaultRole, since no group mappings are set.
        Assert.Equal(Idp.Email, me.GetProperty("username").GetString());
        Assert.Equal("approvers", me.GetProperty("role").GetString());
        // Logout hands back the provider's end-session address.
        var logout = await Json(await browser.PostAsync("/auth/logout", null));
        // The end-session address starts with the discovery document's end_session_endpoint
        // followed by client_id=teldabex.
        Assert.StartsWith("https://idp.example.test/logout?client_id=teldabex", logout.GetProperty("endSessionUrl").GetString());

        // An account disabled here is refused even though the identity provider vouches for it.
        var admin = await Admin();
        var id = (await Json(await admin.GetAsync("/auth/admin/users"))).EnumerateArray().First(u => u.GetProperty("username").GetString() == Idp.Email).GetProperty("id").GetGuid();
        await admin.PostAsync($"/auth/admin/users/{id}/deactivate", null);
        // A fresh client runs the same provider flow and is redirected to
        // /login?ssoError=disabled.
        Assert.Equal("/login?ssoError=disabled", (await OidcSignIn(Client(), slug)).Headers.Location?.ToString());
    }

    /// <summary>Challenge, then the provider's form post back to the callback with a code.</summary>
    static async Task<HttpResponseMessage> OidcSignIn(HttpClient browser, string slug)
    {
        // The same browser client carries the whole flow, because the challenge response sets
        // cookies that the callback needs.
        var challenge = await browser.GetAsync($"/auth/oidc/challenge/{slug}");
        Assert.StartsWith("https://idp.example.test/authorize", challenge.Headers.Location!.ToString());
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(challenge.Headers.Location.Query);
        // The nonce from the authorize URL is put into the ID token that the token endpoint
        // returns.
        Idp.Nonce = query["nonce"];
        // Posting code and state to redirect_uri does what the provider's form post would; the
        // handler then redeems the code through Idp.
        return await browser.PostAsync(query["redirect_uri"].ToString(), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = "code", ["state"] = query["state"]!,
        }));
    }

    [Fact]
    public async Task J09_ConsoleUserAdministration()
    {
        var admin = await Admin();
        var (user, id, name) = await User("users");
        Assert.Contains((await Json(await admin.GetAsync("/auth/admin/users"))).EnumerateArray(), u => u.GetProperty("username").GetString() == name);

        Assert.Equal("u@example.test", (await Json(await admin.PostAsJsonAsync($"/auth/admin/users/{id}/email", new { email = "u@example.test" }))).GetProperty("email").GetString());
        Assert.Equal("approvers", (await Json(await admin.PostAsJsonAsync($"/auth/admin/users/{id}/role", new { role = "approvers" }))).GetProperty("role").GetString());
        // The role change ends the user's sessions.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/auth/me")).StatusCode);

        // Deactivation returns isActive false and refuses the user's password sign-in until the
        // activate call.
        Assert.False((await Json(await admin.PostAsync($"/auth/admin/users/{id}/deactivate", null))).GetProperty("isActive").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(Client(), name, Pw)).StatusCode);
        Assert.True((await Json(await admin.PostAsync($"/auth/admin/users/{id}/activate", null))).GetProperty("isActive").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/auth/admin/users/{id}/password/reset", new { newPassword = "Temporary-Passw0rd!" })).StatusCode);
        // A password set by an admin signs in with passwordChangeRequired.
        Assert.True((await Json(await Login(Client(), name, "Temporary-Passw0rd!"))).GetProperty("passwordChangeRequired").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/auth/admin/users/{id}/mfa/reset", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/auth/admin/users/{id}/unlock", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/auth/admin/users/{id}")).StatusCode);
        // After deletion the id is unknown, so activate returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/auth/admin/users/{id}/activate", null)).StatusCode);
    }

    // ── Rules the jobs rest on ──

    [Fact]
    public async Task Failed_sign_ins_block_the_address_and_failed_codes_lock_the_account()
    {
        // Both services are resolved outside requests; RefreshAsync is called after each save so
        // the cached security settings pick up the change.
        var security = Service(sp => sp.GetRequiredService<ISecuritySettingsProvider>());
        var repo = Service(sp => sp.GetRequiredService<ISystemSettingsRepository>());
        var (c, id, name) = await User();
        var secret = (await Json(await c.PostAsync("/auth/mfa/setup", null))).GetProperty("secret").GetString()!;
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        await c.PostAsJsonAsync("/auth/mfa/confirm", new { code = totp.ComputeTotp() });

        // Five wrong codes lock the account: then even the right code is refused until an admin unlocks it.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(Client(), name, Pw, "000000")).StatusCode);
        // Each wrong code came from a fresh client address, so the lock is on the account rather
        // than an address, and the right code now gets 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await Login(Client(), name, Pw, totp.ComputeTotp())).StatusCode);
        await (await Admin()).PostAsync($"/auth/admin/users/{id}/unlock", null);
        // After the unlock, the right code signs in again.
        Assert.Equal(HttpStatusCode.OK, (await Login(Client(), name, Pw, totp.ComputeTotp())).StatusCode);

        // Failed passwords from one address block that address, right password included.
        var settings = await repo.GetSecuritySettingsAsync();
        // The threshold is lowered to three failures; the value is saved and RefreshAsync reloads
        // it into the provider.
        settings.IpBlockFailureThreshold = 3;
        await repo.SaveSecuritySettingsAsync(settings, null, "test");
        await security.RefreshAsync();
        var attacker = Client();
        for (var i = 0; i < 3; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(attacker, name, "wrong-password")).StatusCode);
        // The fourth attempt from the same address gets 403 even with the right password and code,
        // while a different address still signs in.
        Assert.Equal(HttpStatusCode.Forbidden, (await Login(attacker, name, Pw, totp.ComputeTotp())).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(Client(), name, Pw, totp.ComputeTotp())).StatusCode);
    }

    [Fact]
    public async Task Limited_sessions_reach_only_their_own_routes()
    {
        // The forced-password-change session: the change route, not enrolment nor the console.
        var admin = await Admin();
        // This user and the one below are created while MfaRequired is still off.
        var (_, id, name) = await User();
        await admin.PostAsJsonAsync($"/auth/admin/users/{id}/password/reset", new { newPassword = "Temporary-Passw0rd!" });
        var pwd = Client();
        await Login(pwd, name, "Temporary-Passw0rd!");
        // A session limited to the password change gets 403 from the console and from MFA setup.
        Assert.Equal(HttpStatusCode.Forbidden, (await pwd.GetAsync("/bff/dashboard")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await pwd.PostAsync("/auth/mfa/setup", null)).StatusCode);

        // The forced-enrolment session: enrolment, not the password change nor the console.
        var (_, _, other) = await User();
        var repo = Service(sp => sp.GetRequiredService<ISystemSettingsRepository>());
        var system = await repo.GetAsync();
        // MFA is switched on system-wide; the finally block turns it off again because the server
        // is shared with the other tests in the class.
        system.MfaRequired = true;
        await repo.SaveAsync(system);
        try
        {
            var enrol = Client();
            // Login reports enrollmentRequired for a user without MFA.
            Assert.True((await Json(await Login(enrol, other, Pw))).GetProperty("enrollmentRequired").GetBoolean());
            Assert.Equal(HttpStatusCode.Forbidden, (await enrol.GetAsync("/bff/dashboard")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await enrol.PostAsJsonAsync("/auth/change-password", new { currentPassword = Pw, newPassword = "Changed-Passw0rd!" })).StatusCode);
            var secret = (await Json(await enrol.PostAsync("/auth/mfa/setup", null))).GetProperty("secret").GetString()!;
            await enrol.PostAsJsonAsync("/auth/mfa/confirm", new { code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp() });
            // After confirm, the same session reaches the console.
            Assert.Equal(HttpStatusCode.OK, (await enrol.GetAsync("/bff/dashboard")).StatusCode);
        }
        finally
        {
            system.MfaRequired = false;
            await repo.SaveAsync(system);
        }
    }

    [Fact]
    public async Task Admin_routes_need_the_admins_role()
    {
        var (approver, _, _) = await User("approvers");
        // approvers and users both get 403 on admin routes, and users also get 403 on the
        // dashboard.
        Assert.Equal(HttpStatusCode.Forbidden, (await approver.GetAsync("/auth/admin/users")).StatusCode);
        var (user, _, _) = await User("users");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/auth/admin/users", new { username = "x", password = Pw, displayName = "x", role = "admins" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/bff/dashboard")).StatusCode);
    }

    [Fact]
    public async Task Passwords_follow_the_policy_and_reset_links_expire()
    {
        var repo = Service(sp => sp.GetRequiredService<ISystemSettingsRepository>());
        var security = Service(sp => sp.GetRequiredService<ISecuritySettingsProvider>());
        var settings = await repo.GetSecuritySettingsAsync();
        // The policy rises to 14 characters with a digit. "Long-but-no-digits" (18 characters)
        // fails for lacking a digit, Pw fails for being the current password, and "Short-1" (7
        // characters) fails on length.
        settings.MinPasswordLength = 14;
        settings.RequireDigit = true;
        await repo.SaveSecuritySettingsAsync(settings, null, "test");
        await security.RefreshAsync();
        try
        {
            var (c, id, _) = await User();
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/auth/change-password", new { currentPassword = Pw, newPassword = "Long-but-no-digits" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/auth/change-password", new { currentPassword = Pw, newPassword = Pw })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await (await Admin()).PostAsJsonAsync($"/auth/admin/users/{id}/password/reset", new { newPassword = "Short-1" })).StatusCode);

            // A reset token past its hour finds no account.
            await using var scope = _server.Services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<TeldaBexDbContext>();
            var user = await db.AdminUsers.FindAsync(id);
            // Stores the token's SHA-256 as uppercase hex, the form Convert.ToHexString yields,
            // with an expiry one minute in the past.
            user!.PasswordResetTokenHash = Convert.ToHexString(SHA256.HashData("expired-token"u8.ToArray()));
            user.PasswordResetTokenExpiresAt = DateTime.UtcNow.AddMinutes(-1);
            await db.SaveChangesAsync();
            // The token matches the stored hash but has expired, so it is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Client().PostAsJsonAsync("/auth/reset-password", new { token = "expired-token", newPassword = "Recovered-Passw0rd-1" })).StatusCode);
        }
        finally
        {
            // Settings go back to 8 characters with no digit rule, so later tests on the shared
            // server see them.
            settings.MinPasswordLength = 8;
            settings.RequireDigit = false;
            await repo.SaveSecuritySettingsAsync(settings, null, "test");
            await security.RefreshAsync();
        }
    }

    /// <summary>An SMTP server on 127.0.0.1 that takes one message and hands over the session text.</summary>
    sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Port reads it back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public Task<string> Message { get; }

        public SmtpListener()
        {
            _listener.Start();
            // Serving starts as soon as the listener does, so the test only awaits Message.
            Message = ServeOneSmtpSessionAsync(_listener);
        }

        /// <summary>
        /// Stopping the listener when the test ends releases the port.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
