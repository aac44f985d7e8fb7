/*
 * Runs ACME account, DNS provider, certificate ordering, deployment target, shared credential and
 * scheduled job scenarios against the real program on Kestrel. One KestrelServer fixture, with one
 * database and one signed-in client, is shared across the whole class. The fixture turns off the
 * ACME polling and scheduled deployment loops, so tests drive them one tick at a time through
 * TickAsync. Tests that need outside peers start them on loopback: a Pebble ACME server, whose
 * validation fetches challenges from the fixture's plain HTTP port, and a private OpenSSH daemon
 * from Sshd that trusts a freshly generated key. SavePublicCertificateAsync writes self-signed
 * public certificates straight into the repository, bypassing ACME, for tests that only need a
 * certificate to deploy or renew.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Background;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// ACME, DNS and deployment jobs through the real Program on Kestrel (pebble's VA must reach its
/// plain HTTP port), signed in as the built-in admin.
/// </summary>
public class DeploymentJobTests : IClassFixture<DeploymentJobTests.KestrelServer>
{
    /// <summary>
    /// Extends the server fixture from ServerStartTests with fixed Kestrel ports and a client that
    /// signs in lazily.
    /// </summary>
    public sealed class KestrelServer : ServerStartTests.Server
    {
        /// <summary>
        /// Field initialisers run before the constructor, so both ports are chosen before
        /// ConfigureWebHost reads them when the server is built.
        /// </summary>
        public readonly int HttpPort = FreePort(), HttpsPort = FreePort();
        /// <summary>
        /// Wrapping a task in Lazy means sign-in runs once, on the first read of Client, and every
        /// test awaits that same task. If the sign-in fails, every later await sees the same
        /// faulted task.
        /// </summary>
        readonly Lazy<Task<HttpClient>> _client;

        public KestrelServer()
        {
            // Switches the factory from the in-memory test server to real Kestrel, so separate
            // processes such as the ACME test server can connect over sockets.
            UseKestrel();
            _client = new(SignInAsync);
        }

        public Task<HttpClient> Client => _client.Value;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // Read while the program builds, before the app configuration is added.
            builder.UseSetting("Kestrel:Endpoints:Http:Url", $"http://127.0.0.1:{HttpPort}");
            builder.UseSetting("Kestrel:Endpoints:Https:Url", $"https://127.0.0.1:{HttpsPort}");
            // The agent listeners also get free ports, so they cannot collide with other processes
            // on fixed ones.
            builder.UseSetting("TeldaBex:AgentPort", FreePort().ToString());
            builder.UseSetting("TeldaBex:AgentAuthPort", FreePort().ToString());
            // These two are ticked by the tests themselves.
            builder.UseSetting("TeldaBex:Background:AcmePolling:Enabled", "false");
            builder.UseSetting("TeldaBex:Background:ScheduledDeployment:Enabled", "false");
            // Pebble's API runs on a self-signed test certificate.
            builder.ConfigureServices(s => s.AddHttpClient("AcmeService").ConfigurePrimaryHttpMessageHandler(
                () => new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }));
        }

        async Task<HttpClient> SignInAsync()
        {
            // The server must be listening before the client below sends anything to its HTTPS
            // port.
            StartServer();
            // HttpClientHandler keeps cookies by default, so the session set up by the sign-in
            // below carries over to every request made through this shared client.
            var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            {
                BaseAddress = new Uri($"https://127.0.0.1:{HttpsPort}"),
            };
            await FirstSignInAsync(client, "Deploy-Test-Passw0rd!");
            return client;
        }
    }

    readonly KestrelServer _server;

    public DeploymentJobTests(KestrelServer server) => _server = server;

    [Fact]
    public async Task J38_ManageAcmeAccounts()
    {
        var client = await _server.Client;
        // The ACME test server is given the fixture's HTTP port as the place its validation
        // fetches HTTP-01 challenges from.
        using var pebble = Pebble.Start(_server.HttpPort);
        var created = await Json(await client.PostAsJsonAsync("/bff/apps/connections", new
        {
            name = "pebble", email = "ops@corp.test", provider = "Custom", customDirectoryUrl = pebble.DirectoryUrl, registerNow = false,
        }));
        var id = created.GetProperty("id").GetGuid();
        // registerNow is false, so the account is stored but not yet registered with the
        // directory.
        Assert.False(created.GetProperty("isRegistered").GetBoolean());

        var registered = await pebble.RetryAsync(() => client.PostAsync($"/bff/apps/connections/{id}/register", null));
        // The returned account URL must lie under the directory's base address, which is the
        // directory URL with its /dir path removed.
        Assert.StartsWith(pebble.DirectoryUrl.Replace("/dir", ""), (await Json(registered)).GetProperty("accountUrl").GetString());
        var renamed = await Json(await client.PutAsJsonAsync($"/bff/apps/connections/{id}/settings", new { name = " renamed ", email = "new@corp.test" }));
        // The name comes back trimmed, and changing the email does not clear the registration.
        Assert.Equal(("renamed", true), (renamed.GetProperty("name").GetString(), renamed.GetProperty("isRegistered").GetBoolean()));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/bff/apps/connections/{id}")).StatusCode);
        // Deletion only deactivates: the list shows active accounts.
        Assert.DoesNotContain((await Json(await client.GetAsync("/bff/apps/connections/list"))).EnumerateArray(), a => a.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task Acme_account_creation_refuses_unknown_providers_and_missing_eab()
    {
        var client = await _server.Client;
        // Three refusals: an unknown provider name, ZeroSsl given only an EAB key id, and Custom
        // without a directory URL.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/bff/apps/connections",
            new { name = "x", email = "a@b.test", provider = "Nope" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/bff/apps/connections",
            new { name = "x", email = "a@b.test", provider = "ZeroSsl", eabKid = "kid" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/bff/apps/connections",
            new { name = "x", email = "a@b.test", provider = "Custom" })).StatusCode);
    }

    [Fact]
    public async Task J39_ManageDnsProviders()
    {
        var client = await _server.Client;
        // The name is sent with spaces around it; the fetch below expects it stored trimmed.
        var created = await Json(await client.PostAsJsonAsync("/bff/apps/connections/dns-providers",
            new { name = " cf ", providerType = "Cloudflare", cloudflareZoneId = "zone1" }));
        var id = created.GetProperty("id").GetGuid();
        Assert.Equal("cf", (await Json(await client.GetAsync($"/bff/apps/connections/dns-providers/{id}"))).GetProperty("name").GetString());
        var updated = await client.PutAsJsonAsync($"/bff/apps/connections/dns-providers/{id}",
            new { name = "cf2", providerType = "Cloudflare", cloudflareZoneId = "zone2" });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);

        // No API token stored: the provider reports the failure without reaching Cloudflare.
        var test = await Json(await client.PostAsync($"/bff/apps/connections/dns-providers/{id}/test", null));
        Assert.False(test.GetProperty("success").GetBoolean());
        // A create request of type Bind9 with no further settings is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/bff/apps/connections/dns-providers",
            new { name = "x", providerType = "Bind9" })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/bff/apps/connections/dns-providers/{id}")).StatusCode);
        // After deletion, the provider no longer appears in the list.
        Assert.DoesNotContain((await Json(await client.GetAsync("/bff/apps/connections/dns-providers"))).EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task J40_OrderPublicCertificateOverHttp01()
    {
        var client = await _server.Client;
        using var pebble = Pebble.Start(_server.HttpPort);
        var account = await Json(await pebble.RetryAsync(() => client.PostAsJsonAsync("/bff/apps/connections", new
        {
            name = "order", email = "ops@corp.test", provider = "Custom", customDirectoryUrl = pebble.DirectoryUrl, registerNow = true,
        })));
        var accountId = account.GetProperty("id").GetGuid();

        var wildcard = await client.PostAsJsonAsync("/bff/apps/certificates", new
        {
            commonName = "*.corp.test", additionalDomains = Array.Empty<string>(), acmeAccountId = accountId, challengeType = "http01", keyAlgorithm = "EcdsaP256",
        });
        // A wildcard name cannot be proven with an HTTP-01 challenge, so the order is refused
        // before it reaches the ACME server.
        Assert.Equal(HttpStatusCode.BadRequest, wildcard.StatusCode);
        // localhost points at loopback, where the fixture's HTTP port can answer the challenge.
        var order = await Json(await client.PostAsJsonAsync("/bff/apps/certificates", new
        {
            commonName = "localhost", additionalDomains = Array.Empty<string>(), acmeAccountId = accountId, challengeType = "Http01", keyAlgorithm = "EcdsaP256",
        }));
        var id = order.GetProperty("id").GetGuid();
        // Pebble's VA fetches the key authorization from the server's own HTTP-01 route.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/bff/apps/certificates/{id}/acknowledge", null)).StatusCode);
        var issued = false;
        // Polls up to 60 times with 250 ms pauses, about 15 seconds of waiting plus the time the
        // requests take.
        for (var i = 0; i < 60 && !issued; i++)
        {
            var poll = await Json(await client.PostAsync($"/bff/apps/certificates/{id}/poll", null));
            issued = poll.GetProperty("issued").GetBoolean();
            if (!issued) await Task.Delay(250);
        }
        Assert.True(issued);
        // A completed order polls as done.
        Assert.True((await Json(await client.PostAsync($"/bff/apps/certificates/{id}/poll", null))).GetProperty("issued").GetBoolean());

        var pem = await client.GetStringAsync($"/bff/apps/certificates/{id}/download");
        using var leaf = X509Certificate2.CreateFromPem(pem);
        // A password this short is refused before any PFX is built.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/bff/apps/certificates/{id}/export-pfx", new { password = "short" })).StatusCode);
        var pfx = await client.PostAsJsonAsync($"/bff/apps/certificates/{id}/export-pfx", new { password = "Pfx-Passw0rd" });
        using var exported = X509CertificateLoader.LoadPkcs12(await pfx.Content.ReadAsByteArrayAsync(), "Pfx-Passw0rd");
        // The exported PFX must hold the same certificate as the PEM download, together with its
        // private key.
        Assert.Equal((leaf.Thumbprint, true), (exported.Thumbprint, exported.HasPrivateKey));
    }

    [Fact]
    public async Task J41_ManageDeploymentTargets()
    {
        var client = await _server.Client;
        var ids = new List<Guid>();
        for (var i = 0; i < 3; i++)
        {
            // Each target's config carries a password value of "p", which the read-back below
            // checks is not returned as given.
            var created = await client.PostAsJsonAsync("/bff/deployment-targets", new
            {
                name = $"ps{i}", type = "PowerShell", configJson = """{"host":"win.corp.test","username":"u","encryptedPassword":"p","script":"x"}""",
            });
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
            ids.Add((await Json(created)).GetProperty("id").GetGuid());
        }
        // Free tier: three targets, the fourth is refused.
        var fourth = await client.PostAsJsonAsync("/bff/deployment-targets", new
        {
            name = "ps3", type = "PowerShell", configJson = """{"host":"win.corp.test","username":"u","encryptedPassword":"p","script":"x"}""",
        });
        // HTTP 402 marks the licence limit, as opposed to a validation error.
        Assert.Equal(HttpStatusCode.PaymentRequired, fourth.StatusCode);

        var one = await Json(await client.GetAsync($"/bff/deployment-targets/{ids[0]}"));
        // The search includes the quotes, so it matches only a JSON string value of exactly p, not
        // the letter inside other text.
        Assert.DoesNotContain("\"p\"", one.GetProperty("configJson").GetString());
        // Every name of the target type enum must have a config schema route.
        foreach (var type in Enum.GetNames<DeploymentTargetType>())
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/bff/deployment-targets/config-schema/{type}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/bff/deployment-timezones")).StatusCode);
        foreach (var id in ids)
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/bff/deployment-targets/{id}")).StatusCode);
    }

    [Fact]
    public async Task Target_create_refuses_unusable_windows_and_deploy_of_unknown_targets()
    {
        var client = await _server.Client;
        // Three unusable windows: a day mask of 0 selects no day, 1440 minutes is one past the
        // last minute of a day (0 to 1439), and the time zone id does not exist. A mask of 127
        // sets all seven day bits.
        foreach (var schedule in new object[]
        {
            new { enabled = true, daysOfWeekMask = 0, timeOfDayMinutes = 60, timeZoneId = "UTC", catchUpHours = 1 },
            new { enabled = true, daysOfWeekMask = 127, timeOfDayMinutes = 1440, timeZoneId = "UTC", catchUpHours = 1 },
            new { enabled = true, daysOfWeekMask = 127, timeOfDayMinutes = 60, timeZoneId = "Mars/Olympus", catchUpHours = 1 },
        })
        {
            var created = await client.PostAsJsonAsync("/bff/deployment-targets", new
            {
                name = "hook", type = "Webhook", configJson = """{"url":"http://127.0.0.1:9/x"}""", schedule,
            });
            Assert.Equal(HttpStatusCode.BadRequest, created.StatusCode);
        }
        // Deploying to a target id that does not exist answers 422 rather than 404.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsync($"/bff/deployment-targets/{Guid.NewGuid()}/deploy", null)).StatusCode);
    }

    [Fact]
    public async Task Rds_targets_keep_their_own_type_names_in_storage_and_output()
    {
        var client = await _server.Client;
        // Both RDS types must come back under their own names and not under a shared or mapped
        // type.
        foreach (var type in new[] { "RdWebAccess", "RdGateway" })
        {
            var created = await client.PostAsJsonAsync("/bff/deployment-targets", new
            {
                name = type, type, configJson = """{"host":"rds.corp.test","username":"u","encryptedPassword":"p"}""",
            });
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
            var id = (await Json(created)).GetProperty("id").GetGuid();
            Assert.Equal(type, (await Json(await client.GetAsync($"/bff/deployment-targets/{id}"))).GetProperty("type").GetString());
            // Each target is removed right after the check, so it does not stay in the shared
            // database.
            await client.DeleteAsync($"/bff/deployment-targets/{id}");
        }
    }

    [Fact]
    public async Task J42_ManageSharedCredentials()
    {
        var client = await _server.Client;
        var created = await client.PostAsJsonAsync("/bff/credentials", new
        {
            name = "ssh", credentialType = "Ssh", configJson = """{"username":"root","encryptedPassword":"secret"}""",
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await Json(created)).GetProperty("id").GetGuid();
        var stored = (await Json(await client.GetAsync($"/bff/credentials/{id}"))).GetProperty("configJson").GetString()!;
        // The stored config holds a protected form of the password, not the plain text.
        Assert.DoesNotContain("secret", stored);
        // The edit form echoes the protected value back: it is kept, not protected twice.
        var updated = await Json(await client.PutAsJsonAsync($"/bff/credentials/{id}", new { name = "ssh2", configJson = stored }));
        Assert.Equal(stored, updated.GetProperty("configJson").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/bff/credentials",
            new { name = "x", credentialType = "Kerberos" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/bff/credentials/{id}")).StatusCode);
    }

    [Fact]
    public async Task J43_TestDeploymentConnection()
    {
        var client = await _server.Client;
        using var sshd = Sshd.Start();
        // The connection test targets the local sshd with its generated key, so it must report
        // success.
        var ssh = await client.PostAsJsonAsync("/bff/deployment-targets/test-connection", new
        {
            type = "LinuxFile", configJson = sshd.Config(new { certPath = "/tmp/x.pem", keyPath = "/tmp/x.key" }),
        });
        var result = await Json(ssh);
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());

        var refused = await Json(await client.PostAsJsonAsync("/bff/deployment-targets/test-connection", new
        {
            type = "LinuxFile", configJson = sshd.Config(new { certPath = "/tmp/x.pem", keyPath = "/tmp/x.key" }, port: FreePort()),
        }));
        Assert.False(refused.GetProperty("ok").GetBoolean());

        // Product discovery reaches Windows hosts and appliances that are not here: each route
        // resolves its services and answers a missing shared credential in its body.
        foreach (var product in new[] { "iis", "splunk", "sql", "adfs", "rds", "fortinet", "kemp", "ivanti", "fortigate", "fortiadc" })
        {
            var discovered = await Json(await client.PostAsJsonAsync($"/bff/deployment-targets/{product}/discover",
                new { configJson = "{}", credentialId = Guid.NewGuid(), type = "RdWebAccess" }));
            Assert.False(discovered.GetProperty("ok").GetBoolean(), product);
        }
    }

    [Fact]
    public async Task J44_DeployToLinuxHostsVerifyAndReadRunHistory()
    {
        var client = await _server.Client;
        using var sshd = Sshd.Start();
        // A self-signed certificate is written into the repository as a public certificate to be
        // deployed.
        var certId = await SavePublicCertificateAsync("deploy.corp.test");
        var credential = await Json(await client.PostAsJsonAsync("/bff/credentials", new
        {
            name = "sshkey", credentialType = "Ssh", configJson = JsonSerializer.Serialize(new { username = Environment.UserName, encryptedPrivateKey = sshd.PrivateKey }),
        }));
        var linux = await Json(await client.PostAsJsonAsync("/bff/deployment-targets", new
        {
            name = "linux", type = "LinuxFile", credentialId = credential.GetProperty("id").GetGuid(),
            configJson = JsonSerializer.Serialize(new { host = "127.0.0.1", sshPort = sshd.Port, certPath = sshd.Dir + "/site.pem", keyPath = sshd.Dir + "/site.key", fileOwner = Environment.UserName, fileMode = "600" }),
        }));
        var script = await client.PostAsJsonAsync("/bff/deployment-targets", new
        {
            name = "cmd", type = "SshCommand",
            configJson = sshd.Config(new { script = $"echo \"$TELDABEX_THUMBPRINT\" > {sshd.Dir}/thumb" }),
        });
        var linuxId = linux.GetProperty("id").GetGuid();
        // A public certificate is bound on edit (create binds issued certificates only).
        foreach (var id in new[] { linuxId, (await Json(script)).GetProperty("id").GetGuid() })
            await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{id}", new { publicCertId = certId.ToString() }));

        // Deploy only queues; the program's job runner completes the run.
        var queued = await client.PostAsJsonAsync("/bff/deployment-targets/deploy-all-for-cert", new { certId, source = "PublicCertificate" });
        var runId = (await Json(queued)).GetProperty("runId").GetGuid();
        var run = await CompletedRunAsync(client, runId);
        Assert.True(run.GetProperty("succeeded").GetBoolean(), run.ToString());
        // One result per bound target: the file copy and the command.
        Assert.Equal(2, run.GetProperty("results").GetArrayLength());
        // Loading the certificate with its key pairs the two, which fails if the deployed key does
        // not belong to the certificate.
        using var deployed = X509Certificate2.CreateFromPemFile(sshd.Dir + "/site.pem", sshd.Dir + "/site.key");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(sshd.Dir + "/site.key"));
        // The case of the hex digits can differ between the environment variable and the .NET
        // thumbprint, so the comparison ignores case.
        Assert.Equal(deployed.Thumbprint, File.ReadAllText(sshd.Dir + "/thumb").Trim(), ignoreCase: true);

        var verify = await Json(await client.PostAsync($"/bff/deployment-targets/{linuxId}/verify", null));
        Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());
        // The target has exactly one run, so the verify call above did not add a run of its own.
        Assert.Single((await Json(await client.GetAsync($"/bff/deployment-runs/by-target/{linuxId}"))).EnumerateArray());
        Assert.Contains((await Json(await client.GetAsync($"/bff/deployment-runs/by-cert/{certId}"))).EnumerateArray(),
            r => r.GetProperty("id").GetGuid() == runId);
        // Verifying an unknown target answers 404, while deploying one answered 422.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/bff/deployment-targets/{Guid.NewGuid()}/verify", null)).StatusCode);
    }

    [Fact]
    public async Task Scheduled_deployment_tick_deploys_a_target_whose_window_is_open()
    {
        var client = await _server.Client;
        // A certificate from the server's own CA.
        var (_, issuedId) = await PrivateCertificateAsync(client, "scheduled.corp.test");
        var port = FreePort();
        // Current wall-clock time in Berlin, which the window below is set against.
        var berlin = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
        var created = await Json(await client.PostAsJsonAsync("/bff/deployment-targets", new
        {
            name = "hook", type = "Webhook", configJson = $$"""{"url":"http://127.0.0.1:{{port}}/cert"}""",
            schedule = new { enabled = true, daysOfWeekMask = 127, timeOfDayMinutes = ((int)berlin.TimeOfDay.TotalMinutes + 1438) % 1440, timeZoneId = "Europe/Berlin", catchUpHours = 2 },
            internalCertId = issuedId,
        }));
        var id = created.GetProperty("id").GetGuid();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener is started before the tick. The continuation closes the response so the
        // webhook call completes, then hands back the HTTP method it saw.
        var received = listener.GetContextAsync().ContinueWith(t => { t.Result.Response.Close(); return t.Result.Request.HttpMethod; });

        await TickAsync<ScheduledDeploymentService>();

        // The webhook must be called within 10 seconds of the tick.
        Assert.Equal("POST", await received.WaitAsync(TimeSpan.FromSeconds(10)));
        var target = await Json(await client.GetAsync($"/bff/deployment-targets/{id}"));
        Assert.Equal("Success", target.GetProperty("lastStatus").GetString());
        // The target already has the certificate: the next tick leaves it.
        await TickAsync<ScheduledDeploymentService>();
        // Two ticks, one run: the second tick skipped a target that already had the certificate.
        Assert.Single((await Json(await client.GetAsync($"/bff/deployment-runs/by-target/{id}"))).EnumerateArray());
    }

    [Fact]
    public async Task Acme_polling_tick_renews_a_due_certificate_over_http01()
    {
        var client = await _server.Client;
        using var pebble = Pebble.Start(_server.HttpPort);
        var account = await Json(await pebble.RetryAsync(() => client.PostAsJsonAsync("/bff/apps/connections", new
        {
            name = "renew", email = "ops@corp.test", provider = "Custom", customDirectoryUrl = pebble.DirectoryUrl, registerNow = true,
        })));
        // A certificate expiring in five days, bound to the account, is due for renewal. Its name
        // is localhost so HTTP-01 can reach the fixture.
        var certId = await SavePublicCertificateAsync("localhost", notAfterDays: 5, account.GetProperty("id").GetGuid());
        var old = (await Json(await client.GetAsync($"/bff/apps/certificates/{certId}"))).GetProperty("thumbprint").GetString();

        // The first tick orders the renewal and triggers HTTP-01; later ticks poll it to issuance.
        string? renewed = old;
        // Ticks up to 30 times with 500 ms pauses, and stops as soon as the thumbprint changes.
        for (var i = 0; i < 30 && renewed == old; i++)
        {
            await TickAsync<AcmePollingService>();
            renewed = (await Json(await client.GetAsync($"/bff/apps/certificates/{certId}"))).GetProperty("thumbprint").GetString();
            if (renewed == old) await Task.Delay(500);
        }
        Assert.NotEqual(old, renewed);
        using var leaf = X509Certificate2.CreateFromPem(await client.GetStringAsync($"/bff/apps/certificates/{certId}/download"));
        // X509Certificate2.NotAfter is in local time, so it is compared with DateTime.Now; the
        // renewed certificate must run well past the old five days.
        Assert.True(leaf.NotAfter > DateTime.Now.AddDays(30));
    }

    // One tick of the program's own hosted service, in its own scope.
    async Task TickAsync<T>() where T : IHostedService
    {
        // Takes the program's own instance from the registered hosted services. Single throws
        // unless exactly one service of type T is registered.
        var service = _server.Services.GetServices<IHostedService>().OfType<T>().Single();
        // A fresh scope per tick keeps scoped services, such as the database context, from being
        // shared between ticks or with the host.
        await using var scope = _server.Services.CreateAsyncScope();
        // Only these two services have a test hook. Any other type throws, naming itself.
        await (service switch
        {
            ScheduledDeploymentService s => s.RunOnceForTestAsync(scope.ServiceProvider),
            AcmePollingService a => a.RunOnceForTestAsync(scope.ServiceProvider),
            _ => throw new ArgumentException(typeof(T).Name),
        });
    }

    Task<Guid> SavePublicCertificateAsync(string cn, int notAfterDays = 90, Guid? acmeAccountId = null) =>
        SavePublicCertificateAsync(_server.Services, cn, notAfterDays, acmeAccountId);

    /// <summary>
    /// Static and internal, so other test classes can write a certificate through their own service
    /// provider.
    /// </summary>
    internal static async Task<Guid> SavePublicCertificateAsync(IServiceProvider services, string cn, int notAfterDays = 90, Guid? acmeAccountId = null)
    {
        using var rsa = RSA.Create(2048);
        // Valid from one day ago to notAfterDays ahead, so a small value makes the certificate due
        // for renewal.
        using var cert = new CertificateRequest("CN=" + cn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(notAfterDays));
        using var scope = services.CreateScope();
        var pub = new PublicCertificate
        {
            CommonName = cn,
            Thumbprint = cert.Thumbprint,
            CertificatePem = cert.ExportCertificatePem(),
            EncryptedPfxBase64 = scope.ServiceProvider.GetRequiredService<IDataProtectionProvider>().CreateProtector("Syvanex.TeldaBex.Acme.Keys")
                .Protect(Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12))),
            NotBefore = cert.NotBefore.ToUniversalTime(),
            NotAfter = cert.NotAfter.ToUniversalTime(),
            Status = PublicCertificateStatus.Valid,
            AcmeAccountId = acmeAccountId,
            ChallengeType = AcmeChallengeType.Http01,
        };
        await scope.ServiceProvider.GetRequiredService<IPublicCertificateRepository>().SaveAsync(pub);
        return pub.Id;
    }

    /// <summary>
    /// Output and error are redirected, so the child processes do not write into the test runner's
    /// console.
    /// </summary>
    static Process Run(string file, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;

    /// <summary>A private OpenSSH server on loopback with its own host key; the test user signs in by key.</summary>
    internal sealed class Sshd : IDisposable
    {
        readonly Process _process;
        public readonly string Dir, PrivateKey;
        public readonly int Port;

        /// <summary>
        /// Reads the client private key that ssh-keygen wrote as the file "id"; the test
        /// credentials send it as their private key.
        /// </summary>
        Sshd(Process process, string dir, int port) =>
            (_process, Dir, Port, PrivateKey) = (process, dir, port, File.ReadAllText(Path.Combine(dir, "id")));

        // extraConfig adds sshd_config lines, e.g. a ForceCommand that makes a stand-in the login shell.
        public static Sshd Start(string extraConfig = "")
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // An empty passphrase and -m PEM give an unencrypted RSA key in traditional PEM form
            // rather than the OpenSSH key format.
            Run("ssh-keygen", $"-q -t rsa -b 2048 -m PEM -N \"\" -f {dir}/id").WaitForExit();
            // A separate ed25519 host key, so the server does not depend on the system's host
            // keys.
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {dir}/host").WaitForExit();
            var port = FreePort();
            // AuthorizedKeysFile points straight at the generated public key. StrictModes is off
            // because the temporary directory's permissions would otherwise fail its checks.
            File.WriteAllText(Path.Combine(dir, "sshd_config"), $"""
                ListenAddress 127.0.0.1
                Port {port}
                HostKey {dir}/host
                AuthorizedKeysFile {dir}/id.pub
                PasswordAuthentication no
                PermitRootLogin prohibit-password
                StrictModes no
                UsePAM no
                PidFile none
                Subsystem sftp internal-sftp
                {extraConfig}
                """);
            // OpenSSH's sshd expects this privilege separation directory to exist before it
            // starts.
            Directory.CreateDirectory("/run/sshd");
            // -D keeps sshd in the foreground, so the process handle stays valid for Dispose; -e
            // sends its log to standard error.
            var process = Run("/usr/sbin/sshd", $"-D -e -f {dir}/sshd_config");
            // Waits for the port to accept connections, up to 50 tries 100 ms apart. After the
            // last try it returns even if the port never opened.
            for (var i = 0; i < 50; i++)
            {
                try { using var probe = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return new Sshd(process, dir, port);
        }

        /// <summary>
        /// The extra object's properties are kept, but any that share a name with the connection
        /// fields set below are overwritten.
        /// </summary>
        public string Config(object extra, int? port = null)
        {
            var config = JsonSerializer.SerializeToNode(extra)!.AsObject();
            config["host"] = "127.0.0.1";
            config["sshPort"] = port ?? Port;
            config["username"] = Environment.UserName;
            config["credentialType"] = "PrivateKey";
            config["encryptedPrivateKey"] = PrivateKey;
            return config.ToJsonString();
        }

        /// <summary>
        /// Killing the foreground sshd process stops the server.
        /// </summary>
        public void Dispose() => _process.Kill();
    }
}
