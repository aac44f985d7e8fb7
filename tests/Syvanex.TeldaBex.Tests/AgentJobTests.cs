/*
 * Runs the agent-facing parts of the server through its real program on Kestrel. The console uses
 * HTTPS, bootstrap has its own agent port, and every other agent call is authenticated by client
 * certificate on a third port. AgentServer is one fixture shared by the whole class. ConsoleAsync
 * signs in once and caches the console client, InstallTokenAsync draws an installer token through
 * the console, and AgentAsync combines the two to bootstrap a device and return an mTLS client
 * holding its certificate. The tests cover heartbeats, commands, groups, tokens, rollout preflight
 * and settings, and one runs the Mac agent's workers against the same server. The last group seeds
 * devices in the database and runs one tick of each background service.
 */
extern alias mac;

using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;
using Syvanex.TeldaBex.Agent.Core.Workers;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The agent jobs (J31–J36) through the real Program on Kestrel: the console over HTTPS, bootstrap
/// on the agent port, everything else under /agent with a client certificate on the mTLS port.
/// </summary>
[Collection("MacStandIns")]
public class AgentJobTests(AgentJobTests.AgentServer server) : IClassFixture<AgentJobTests.AgentServer>, IDisposable
{
    /// <summary>
    /// Template id that ConsoleAsync activates; the enrolment and group tests refer to it.
    /// </summary>
    const string DeviceMachine = "11111111-0000-0000-0000-000000000002";

    // The Mac agent program makes its log folder under /Library.
    readonly bool _hadLibrary = Directory.Exists("/Library");

    public void Dispose()
    {
        // Removes /Library only if this test created it, so a folder that existed before the run
        // is left in place.
        if (!_hadLibrary && Directory.Exists("/Library")) Directory.Delete("/Library", recursive: true);
    }

    /// <summary>
    /// Switches the inherited test server to Kestrel, so clients connect over real TLS sockets and
    /// can present client certificates.
    /// </summary>
    public sealed class AgentServer : ServerStartTests.Server
    {
        /// <summary>
        /// Ports are chosen when the fixture is built, before the host starts, and ConfigureWebHost
        /// hands them to the program's settings.
        /// </summary>
        public readonly int AgentPort = FreePort(), MtlsPort = FreePort(), HttpsPort = FreePort();
        /// <summary>
        /// A fresh temporary web root per fixture, holding only the installer written in
        /// ConfigureWebHost.
        /// </summary>
        readonly string _webRoot = Directory.CreateTempSubdirectory("teldabex-www-").FullName;
        /// <summary>
        /// Cached signed-in console client; it stays null until ConsoleAsync first runs.
        /// </summary>
        HttpClient? _console;

        /// <summary>
        /// Kestrel has to be chosen here in the constructor, before StartServer builds the host.
        /// </summary>
        public AgentServer() => UseKestrel();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Runs the inherited configuration first, then adds the agent settings on top of it.
            base.ConfigureWebHost(builder);
            // The personalised installer bundles the newest .msi staged under wwwroot/downloads.
            Directory.CreateDirectory(Path.Combine(_webRoot, "downloads"));
            File.WriteAllText(Path.Combine(_webRoot, "downloads", "TeldaBexAgent-1.0.0.msi"), "msi");
            builder.UseWebRoot(_webRoot);
            // These settings set the program's bootstrap port and mTLS port; J31 checks that
            // bootstrap is refused on the mTLS port.
            builder.UseSetting("TeldaBex:AgentPort", AgentPort.ToString());
            builder.UseSetting("TeldaBex:AgentAuthPort", MtlsPort.ToString());
            // Plain HTTP gets its own port, which no test uses; the console is reached over HTTPS.
            builder.UseSetting("Kestrel:Endpoints:Http:Url", "http://127.0.0.1:" + FreePort());
            builder.UseSetting("Kestrel:Endpoints:Https:Url", "https://127.0.0.1:" + HttpsPort);
        }

        /// <summary>
        /// The validation callback accepts every server certificate, so the server's TLS
        /// certificate needs no trust setup. When cert is given it is offered as the client
        /// certificate, which is how calls on the mTLS port identify a device.
        /// </summary>
        public HttpClient Client(int port, X509Certificate2? cert = null) => new(new SocketsHttpHandler
        {
            SslOptions =
            {
                RemoteCertificateValidationCallback = delegate { return true; },
                ClientCertificates = cert is null ? null : new X509CertificateCollection { cert },
            },
        }) { BaseAddress = new Uri($"https://127.0.0.1:{port}/") };

        /// <summary>The built-in admin after the first sign-in, with a server name, a root CA and DeviceMachine active.</summary>
        public async Task<HttpClient> ConsoleAsync()
        {
            // Only the first call starts the server and does the one-time sign-in and setup; later
            // calls reuse the same signed-in client.
            if (_console is not null) return _console;
            StartServer();
            var c = Client(HttpsPort);
            // Sets the admin password on first sign-in. The three calls after it give the server a
            // name, a root CA to issue from, and an active machine template.
            await FirstSignInAsync(c, "Agent-Test-Passw0rd!");
            (await c.PutAsJsonAsync("/bff/settings/", new { serverUrl = "127.0.0.1" })).EnsureSuccessStatusCode();
            (await c.PostAsJsonAsync("/bff/cas/root", new { commonName = "Agent Test Root" })).EnsureSuccessStatusCode();
            (await c.PutAsJsonAsync($"/api/v2/templates/{DeviceMachine}", new { isActive = true })).EnsureSuccessStatusCode();
            return _console = c;
        }

        /// <summary>A personalised installer from the console: the wrapped token its XML carries, the Site ID, and the token.</summary>
        public async Task<(string Wrapped, Guid SiteId, string Token)> InstallTokenAsync()
        {
            // Each call creates a new personalised installer, so every bootstrap gets its own
            // token, valid one day and for five uses.
            var zip = await (await ConsoleAsync()).PostAsJsonAsync("/bff/downloads/agents/personalised", new { label = "test", validityDays = 1, maxUses = 5 });
            zip.EnsureSuccessStatusCode();
            using var bundle = new ZipArchive(await zip.Content.ReadAsStreamAsync());
            var xml = XDocument.Load(bundle.GetEntry("teldabex-agent-config.xml")!.Open()).Root!;
            var site = Guid.Parse(xml.Element("SiteId")!.Value);
            var wrapped = xml.Element("EnrolmentToken")!.Value;
            // The XML holds the token wrapped with the Site ID; unwrapping it with the same Site
            // ID yields the bearer token that bootstrap expects.
            return (wrapped, site, AgentConfigTokenCipher.Unprotect(site, wrapped));
        }

        public async Task<HttpResponseMessage> BootstrapAsync(string token, string fqdn, RSA key, string platform = "Windows")
        {
            // Bootstrap goes to the agent port with the install token as a Bearer credential and
            // no client certificate.
            var boot = Client(AgentPort);
            boot.DefaultRequestHeaders.Authorization = new("Bearer", token);
            return await boot.PostAsJsonAsync("agent/bootstrap", new { csrPem = Csr(fqdn, key), fqdn, platform });
        }

        /// <summary>A bootstrapped device and the mTLS client that speaks for it.</summary>
        public async Task<(Guid Id, HttpClient Mtls)> AgentAsync(string fqdn, string platform = "Windows")
        {
            // The key signs the CSR and is later joined to the returned certificate, because
            // CreateFromPem yields a certificate without a private key and TLS client
            // authentication needs one.
            var key = RSA.Create(2048);
            var body = await (await BootstrapAsync((await InstallTokenAsync()).Token, fqdn, key, platform)).Content.ReadFromJsonAsync<JsonElement>();
            var cert = X509Certificate2.CreateFromPem(body.GetProperty("certificatePem").GetString()).CopyWithPrivateKey(key);
            // The returned client presents that certificate on every call, so its requests are
            // authenticated as this device.
            return (body.GetProperty("deviceId").GetGuid(), Client(MtlsPort, cert));
        }

        /// <summary>
        /// Builds a PKCS#10 request with the FQDN as common name, signed with SHA-256 and PKCS#1
        /// padding.
        /// </summary>
        public static string Csr(string fqdn, RSA key) =>
            new CertificateRequest($"CN={fqdn}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
    }

    /// <summary>
    /// When the call fails, the assertion message carries the status and body, so server errors
    /// show up in the test output.
    /// </summary>
    static async Task<JsonElement> Json(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>The machine agent's heartbeat reports its name; one relayed for a user (fqdn null) does not.</summary>
    static Task<HttpResponseMessage> Heartbeat(HttpClient mtls, Guid id, string? fqdn = null) =>
        mtls.PostAsJsonAsync($"agent/devices/{id}/heartbeat", new { agentVersion = "1.0.0", fqdn });

    [Fact]
    public async Task J31_AgentBootstrapHeartbeatEnrolmentAndMtlsRenewal()
    {
        // A fresh device per test, named after the test, so commands and certificates are not
        // shared with other tests.
        var (id, mtls) = await server.AgentAsync("j31.corp.example");

        // Settings come with the seeded agent defaults, not zeros.
        var beat = await Json(Heartbeat(mtls, id));
        // Expects the seeded defaults: 2048-bit machine keys and a subject template keeping its
        // literal {fqdn} placeholder.
        Assert.Equal(2048, beat.GetProperty("agentSettings").GetProperty("machineKeySize").GetInt32());
        Assert.Equal("CN={fqdn}", beat.GetProperty("agentSettings").GetProperty("machineSubjectTemplate").GetString());
        // No client certificate, no agent.
        Assert.False((await Heartbeat(server.Client(server.MtlsPort), id)).IsSuccessStatusCode);

        // One new key serves both the mTLS renewal and the enrolment below.
        using var key = RSA.Create(2048);
        // Renewal goes over the existing mTLS client, so the current certificate authenticates the
        // request for its successor.
        var renewed = await Json(mtls.PostAsJsonAsync("agent/mtls/renew", new { csrPem = AgentServer.Csr("j31.corp.example", key) }));
        Assert.Contains("BEGIN CERTIFICATE", renewed.GetProperty("certificatePem").GetString());

        // The template was activated in ConsoleAsync, and the server is expected to issue at once
        // and answer Issued rather than a pending status.
        var issued = await Json(mtls.PostAsJsonAsync("agent/enrollment",
            new { csrPem = AgentServer.Csr("j31.corp.example", key), templateId = DeviceMachine, deviceId = id }));
        Assert.Equal("Issued", issued.GetProperty("status").GetString());
        // Polling the request id after issuance still returns the certificate.
        var status = await Json(mtls.GetAsync($"agent/enrollment/{issued.GetProperty("requestId").GetGuid()}"));
        Assert.Contains("BEGIN CERTIFICATE", status.GetProperty("certificate").GetProperty("certificatePem").GetString());

        // Bootstrap answers only on the agent port.
        var (_, _, token) = await server.InstallTokenAsync();
        // A client on the mTLS port with a valid install token but no certificate; the server is
        // expected to answer 421 Misdirected Request instead of bootstrapping.
        var boot = server.Client(server.MtlsPort);
        boot.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Equal(HttpStatusCode.MisdirectedRequest,
            (await boot.PostAsJsonAsync("agent/bootstrap", new { csrPem = AgentServer.Csr("x", key) })).StatusCode);
    }

    [Fact]
    public async Task J32_ManageAgents()
    {
        var console = await server.ConsoleAsync();
        var (id, mtls) = await server.AgentAsync("j32.corp.example");

        Assert.Equal("j32.corp.example", (await Json(console.GetAsync($"/bff/agents/{id}"))).GetProperty("fqdn").GetString());
        // Queues a Disable command for the device.
        await Json(console.PostAsync($"/bff/agents/{id}/disable", null));
        // A relayed user heartbeat sees the command but leaves it for the machine agent, which takes it.
        Assert.Equal("Disable", (await Json(Heartbeat(mtls, id))).GetProperty("pendingCommand").GetString());
        // With the fqdn the heartbeat counts as the machine agent's, so it takes the command and
        // the next one sees None.
        Assert.Equal("Disable", (await Json(Heartbeat(mtls, id, "j32.corp.example"))).GetProperty("pendingCommand").GetString());
        Assert.Equal("None", (await Json(Heartbeat(mtls, id, "j32.corp.example"))).GetProperty("pendingCommand").GetString());

        // Deleting queues the Uninstall; the agent collects it, and is refused after that.
        Assert.True((await console.DeleteAsync($"/bff/agents/{id}")).IsSuccessStatusCode);
        // After deletion the machine heartbeat receives Uninstall once, and the heartbeat after it
        // is refused with 403.
        Assert.Equal("Uninstall", (await Json(Heartbeat(mtls, id, "j32.corp.example"))).GetProperty("pendingCommand").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await Heartbeat(mtls, id, "j32.corp.example")).StatusCode);
    }

    [Fact]
    public async Task J33_AgentGroupRuleAssignsNewMacAndAnnouncesItsProfile()
    {
        var console = await server.ConsoleAsync();
        // The group sets the machine template and turns on a Mac profile whose SSID is checked
        // below.
        var group = await Json(console.PostAsJsonAsync("/bff/agent-groups/",
            new { name = "Macs", machineTemplateId = DeviceMachine, macProfileEnabled = true, macProfileSsid = "Corp WiFi" }));
        var groupId = group.GetProperty("id").GetGuid();
        // The rule matches devices whose OsType equals macOS; AgentAsync below bootstraps with
        // platform macOS so that the rule applies.
        await Json(console.PostAsJsonAsync($"/bff/agent-groups/{groupId}/rules", new { field = "OsType", @operator = "Equals", value = "macOS" }));

        // A newly bootstrapped Mac joins the group by rule on its first heartbeat.
        var (id, mtls) = await server.AgentAsync("j33.corp.example", "macOS");
        // The first heartbeat already carries the group's template id and profile SSID, which
        // shows the rule assigned the device on that beat.
        var settings = (await Json(Heartbeat(mtls, id))).GetProperty("agentSettings");
        Assert.Equal(DeviceMachine, settings.GetProperty("machineTemplateId").GetString());
        Assert.Equal("Corp WiFi", settings.GetProperty("macProfile").GetProperty("ssid").GetString());

        // The profile is served with the Apple configuration profile media type and contains the
        // group's SSID.
        var profile = await mtls.GetAsync($"agent/devices/{id}/mac-profile");
        Assert.Equal("application/x-apple-aspen-config", profile.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Corp WiFi", await profile.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task J34_AgentInstallerDownloadsAndInstallTokens()
    {
        var console = await server.ConsoleAsync();
        // The staged .msi is expected to appear as the first listed download, with platform
        // windows.
        Assert.Equal("windows", (await Json(console.GetAsync("/bff/downloads/agents")))[0].GetProperty("platform").GetString());

        var (_, _, token) = await server.InstallTokenAsync();
        // The list shows only an eight-character prefix of each token, so the new token is found
        // by matching its first eight characters.
        var listed = (await Json(console.GetAsync("/bff/agent-install-tokens"))).EnumerateArray()
            .Single(t => t.GetProperty("tokenPrefix").GetString() == token[..8]);
        // Deleting the token answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await console.DeleteAsync($"/bff/agent-install-tokens/{listed.GetProperty("id").GetGuid()}")).StatusCode);

        using var key = RSA.Create(2048);
        // Bootstrap with the deleted token is then refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.BootstrapAsync(token, "j34.corp.example", key)).StatusCode);
    }

    [Fact]
    public async Task J35_PushInstallPreflightFindsNoWindowsManagementPorts()
    {
        var console = await server.ConsoleAsync();
        // The preflight job runs in the background and targets loopback, where none of the Windows
        // management ports are expected to answer.
        var job = await Json(console.PostAsJsonAsync("/bff/agent-rollout/jobs",
            new { mode = AgentRolloutJobMode.Preflight, hosts = new[] { "127.0.0.1" }, username = @"CORP\admin", password = "pw" }));

        var id = job.GetProperty("id").GetGuid();
        // Polls every 500 ms for at most 120 rounds, about a minute, and stops early once the job
        // reports Completed; the assertion then reads the first host's preflight result.
        for (var i = 0; i < 120 && job.GetProperty("status").GetString() != "Completed"; i++)
        {
            await Task.Delay(500);
            job = await Json(console.GetAsync($"/bff/agent-rollout/jobs/{id}"));
        }
        Assert.Equal("Unreachable", job.GetProperty("hosts")[0].GetProperty("preflightStatus").GetString());
    }

    [Fact]
    public async Task J36_AgentDefaultsAndEnrolmentToken()
    {
        var console = await server.ConsoleAsync();
        // Before any change, the agent settings read back the default 2048-bit user key.
        Assert.Equal(2048, (await Json(console.GetAsync("/bff/settings/agent"))).GetProperty("userKeySize").GetInt32());
        // Saving answers with the stored settings, which echo the 3072-bit machine key.
        var saved = await Json(console.PutAsJsonAsync("/bff/settings/agent", new { heartbeatIntervalSeconds = 120, machineKeySize = 3072, userKeySize = 2048 }));
        Assert.Equal(3072, saved.GetProperty("machineKeySize").GetInt32());

        // Rotating issues a new enrolment token valid for 30 days.
        var token = (await Json(console.PostAsJsonAsync("/bff/settings/rotate-enrolment-token", new { validityDays = 30 }))).GetProperty("token").GetString()!;
        // The server wraps the token for an agent configuration; unwrapping it locally with the
        // Site ID from settings must give back the plain token.
        var wrapped = (await Json(console.PostAsJsonAsync("/bff/settings/encrypt-config-token", new { plaintextToken = token }))).GetProperty("encryptedToken").GetString()!;
        var site = (await Json(console.GetAsync("/bff/settings/"))).GetProperty("siteId").GetGuid();
        Assert.Equal(token, AgentConfigTokenCipher.Unprotect(site, wrapped));
        using var key = RSA.Create(2048);
        // The rotated token is then accepted for bootstrap.
        Assert.Equal(HttpStatusCode.OK, (await server.BootstrapAsync(token, "j36.corp.example", key)).StatusCode);
    }

    /// <summary>
    /// The Mac agent as its Program builds it (macOS programs answered by stubs/macos) bootstraps with
    /// the console's installer token, is put in a group, heartbeats and enrols its machine certificate.
    /// </summary>
    [Fact]
    public async Task MacAgentWorkersBootstrapHeartbeatAndEnrolAgainstTheServer()
    {
        // Signing in first sets up the server and the active template before the agent runs.
        var console = await server.ConsoleAsync();
        var (wrapped, site, _) = await server.InstallTokenAsync();
        // MacStandIns answers the macOS programs the agent invokes, and it is registered below as
        // the process runner.
        using var mac = new AgentProgramTests.MacStandIns();
        var dir = Directory.CreateTempSubdirectory("mac-agent-").FullName;
        // Creates the etc folder that lies three levels above the keychain path before the machine
        // id is written.
        Directory.CreateDirectory(Path.GetFullPath(Path.Combine(mac.Keychain(), "../../../etc")));
        // A random machine id per run.
        mac.File("etc/machine-id", Guid.NewGuid().ToString("N"));
        // The arguments point the agent at the fixture's three ports and at the wrapped token with
        // its Site ID, keep every state file in the temporary folder, and turn off the user relay.
        string[] args =
        [
            $"--TeldaBex:Server:BaseUrl=https://127.0.0.1:{server.HttpsPort}/",
            $"--TeldaBex:Server:AgentPort={server.AgentPort}", $"--TeldaBex:Server:AgentAuthPort={server.MtlsPort}",
            $"--TeldaBex:Server:EnrolmentToken={wrapped}", $"--TeldaBex:Server:SiteId={site}",
            $"--TeldaBex:Server:MtlsCertPath={dir}/mtls.pem", $"--TeldaBex:Server:MtlsKeyPath={dir}/mtls.key",
            $"--TeldaBex:Server:AgentIdentityCaCertPath={dir}/ca.pem", $"--TeldaBex:State:DeviceIdPath={dir}/device.json",
            $"--TeldaBex:Enrollment:KeyFilePath={dir}/m.key", $"--TeldaBex:Enrollment:CertFilePath={dir}/m.pem",
            $"--TeldaBex:Enrollment:StateFilePath={dir}/enrollment.json", "--TeldaBex:Relay:Enabled=false",
        ];
        // Builds the agent host through its real Main, with the MacStandIns object registered as
        // the IProcessRunner.
        using var host = await AgentProgramTests.HostCapture.FromMainAsync(
            () => mac::Syvanex.TeldaBex.Agent.Mac.Program.Main(args), s => s.AddSingleton<IProcessRunner>(mac));
        // Looks up a worker among the registered hosted services by type; Single throws if that
        // type is registered more than once or not at all.
        T Worker<T>() => host.Services.GetServices<IHostedService>().OfType<T>().Single();

        var bootstrap = Worker<BootstrapWorker>();
        // The worker is started by hand and its ExecuteTask awaited, so bootstrap has finished and
        // the mTLS certificate is written before the check below.
        await bootstrap.StartAsync(default);
        await bootstrap.ExecuteTask!;
        Assert.True(File.Exists(Path.Combine(dir, "mtls.pem")));

        var heartbeat = Worker<HeartbeatWorker>();
        // Registration yields the device id, which the console then places in a new group; the
        // tick that follows picks up the group's machine template.
        var id = await heartbeat.EnsureRegisteredAsync(default);
        var groupId = (await Json(console.PostAsJsonAsync("/bff/agent-groups/", new { name = "Mac agents", machineTemplateId = DeviceMachine })))
            .GetProperty("id").GetGuid();
        await Json(console.PutAsJsonAsync($"/bff/agents/{id}/group", new { groupId }));
        await heartbeat.TickAsync(id, default);

        // One enrolment pass should issue the machine certificate, seen as Issued in the state
        // store and as one active certificate on the console.
        await Worker<EnrollmentWorker>().RunOnceAsync(default);
        var state = await host.Services.GetRequiredService<IEnrollmentStateStore>().ReadAsync(default);
        Assert.Equal(EnrollmentLifecycle.Issued, state!.Lifecycle);
        var agent = await Json(console.GetAsync($"/bff/agents/{id}"));
        Assert.Equal((1, "Mac agents"), (agent.GetProperty("activeCertCount").GetInt32(), agent.GetProperty("groupName").GetString()));
    }

    // ── Background jobs, one tick each on the server's database ────────────────

    async Task Tick<T, TOptions>() where T : PeriodicBackgroundServiceBase<TOptions> where TOptions : class, IPeriodicBackgroundOptions
    {
        // Each tick gets its own scope, and the service runs its pass against that scope's
        // provider.
        await using var scope = server.Services.CreateAsyncScope();
        // Fetches the single hosted instance of the service and runs exactly one pass of it.
        await server.Services.GetServices<IHostedService>().OfType<T>().Single().RunOnceForTestAsync(scope.ServiceProvider);
    }

    /// <summary>
    /// Writes a device straight into the repository, registered 60 days ago and last heard from
    /// daysSilent days ago, so the background services see it as silent without any agent running.
    /// </summary>
    async Task<Device> OldDevice(string fqdn, int daysSilent)
    {
        // Starts the server and its setup if no earlier test has done so.
        await server.ConsoleAsync();
        var device = new Device { Fqdn = fqdn, IsActive = true, RegisteredAt = DateTime.UtcNow.AddDays(-60), LastHeartbeatAt = DateTime.UtcNow.AddDays(-daysSilent) };
        await using var scope = server.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IDeviceRepository>().SaveAsync(device);
        return device;
    }

    [Fact]
    public async Task HeartbeatMonitorServiceRaisesAgentNotSeen()
    {
        // Three days without a heartbeat is expected to be enough for one monitor pass to raise
        // AgentNotSeen.
        var device = await OldDevice("silent.corp.example", 3);
        await Tick<HeartbeatMonitorService, HeartbeatMonitorOptions>();
        await using var scope = server.Services.CreateAsyncScope();
        Assert.NotNull(await scope.ServiceProvider.GetRequiredService<INotificationRepository>()
            .GetLatestForResourceAsync(device.Id, AlertEventType.AgentNotSeen));
    }

    [Fact]
    public async Task HeartbeatRetentionServicePurgesOldHeartbeats()
    {
        var device = await OldDevice("old-beats.corp.example", 1);
        await using var scope = server.Services.CreateAsyncScope();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        // One heartbeat is 30 days old and the other has no time set; after one retention pass
        // only one heartbeat remains.
        await devices.AddHeartbeatAsync(new DeviceHeartbeat { DeviceId = device.Id, ReceivedAt = DateTime.UtcNow.AddDays(-30) });
        await devices.AddHeartbeatAsync(new DeviceHeartbeat { DeviceId = device.Id });

        await Tick<HeartbeatRetentionService, HeartbeatRetentionOptions>();
        Assert.Equal(1, scope.ServiceProvider.GetRequiredService<TeldaBexDbContext>().DeviceHeartbeats.Count(h => h.DeviceId == device.Id));
    }

    [Fact]
    public async Task DeviceCleanupServiceDeletesDevicesSilentPastTheSetting()
    {
        // A device silent for 40 days against the 30-day cleanup threshold is expected to be
        // deleted, while the freshly bootstrapped device stays.
        var stale = await OldDevice("stale.corp.example", 40);
        var (recent, _) = await server.AgentAsync("recent.corp.example");
        await Json((await server.ConsoleAsync()).PutAsJsonAsync("/bff/settings/", new { deviceCleanupEnabled = true, deviceCleanupInactiveDays = 30 }));

        await Tick<DeviceCleanupService, DeviceCleanupOptions>();
        await using var scope = server.Services.CreateAsyncScope();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        Assert.Null(await devices.GetByIdAsync(stale.Id));
        Assert.NotNull(await devices.GetByIdAsync(recent));
    }

    [Fact]
    public async Task AgentRevocationCacheRefreshServiceLocksOutARevokedAgent()
    {
        var (id, mtls) = await server.AgentAsync("revoked.corp.example");
        await using var scope = server.Services.CreateAsyncScope();
        var cert = (await scope.ServiceProvider.GetRequiredService<ICertificateRepository>().GetByDeviceIdAsync(id)).Single();
        // Revokes the device's only certificate, the one bootstrap issued.
        await scope.ServiceProvider.GetRequiredService<EnrollmentService>().RevokeAsync(cert.SerialNumber, RevocationReason.KeyCompromise, "test");

        // After one cache refresh pass, the same client's heartbeat is expected to be refused with
        // 401.
        await Tick<AgentRevocationCacheRefreshService, AgentRevocationCacheRefreshOptions>();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Heartbeat(mtls, id)).StatusCode);
    }
}
