using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The Windows deployment targets, the Windows discoveries and the agent push over WinRM through
/// the real Program, signed in as the built-in admin, against the Windows-host stand-in
/// (stubs/windows-host) that each test starts on loopback.
/// </summary>
public class WindowsHostJobTests(WindowsHostJobTests.WinServer server) : IClassFixture<WindowsHostJobTests.WinServer>
{
    const string User = "Administrator", Password = "Win-Passw0rd!";

    public sealed class WinServer : ServerStartTests.Server
    {
        /// <summary>
        /// A fresh temporary web root per fixture, so the downloads folder holds only the .msi
        /// written below.
        /// </summary>
        readonly string _webRoot = Directory.CreateTempSubdirectory("teldabex-www-").FullName;
        HttpClient? _client;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // The push copies the .msi the personalised installer bundles: an OLE file of three chunks.
            var msi = new byte[250_000];
            // The body is random; the signature written next over the first eight bytes makes it
            // start like an OLE compound file.
            Random.Shared.NextBytes(msi);
            Convert.FromHexString("D0CF11E0A1B11AE1").CopyTo(msi, 0);
            Directory.CreateDirectory(Path.Combine(_webRoot, "downloads"));
            // The version in the file name, 1.2.3, is what the push test later expects as
            // installedVersion.
            File.WriteAllBytes(Path.Combine(_webRoot, "downloads", "TeldaBexAgent-1.2.3.msi"), msi);
            builder.UseWebRoot(_webRoot);
        }

        public async Task<HttpClient> ClientAsync()
        {
            // Only the first call signs in; later calls reuse the same client, so FirstSignInAsync
            // runs once per fixture.
            if (_client is not null) return _client;
            var client = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
            await FirstSignInAsync(client, "Win-Test-Passw0rd!");
            return _client = client;
        }
    }

    [Fact]
    public async Task J43_J44_TestDeployAndVerifyIisStoreAndPowerShellTargets()
    {
        var client = await server.ClientAsync();
        // Disposing the host kills the python process at the end of the test.
        using var host = WindowsHost.Start();
        // Every Windows type opens a shell on the host and runs the connection check.
        foreach (var type in new[] { "Iis", "WindowsCertStore", "PowerShell", "Adfs", "AdfsWebProxy", "RdWebAccess", "RdGateway", "RdConnectionBroker", "RdSessionHost", "SqlServer" })
        {
            // Every type gets the same extra field, a script of "x", merged into the host's
            // configuration.
            var test = await Json(await client.PostAsJsonAsync("/bff/deployment-targets/test-connection", new { type, configJson = host.Config(new { script = "x" }) }));
            Assert.True(test.GetProperty("ok").GetBoolean(), type + ": " + test);
        }

        var (certId, thumbprint) = await SavePublicCertificateAsync("www.corp.test");
        // The script refers to $Thumbprint and $CommonName; the note checked next shows both were
        // filled in with the certificate's values.
        var ps = await CreateTargetAsync(client, "PowerShell", host.Config(new { script = "Write-Output \"installed $Thumbprint for $CommonName\"" }), certId);
        var run = await DeployAsync(client, ps, seconds: 60);
        Assert.Contains($"installed {thumbprint} for www.corp.test", run.GetProperty("results")[0].GetProperty("notes").GetString());
        // The operator's script only printed: the certificate is not in LocalMachine\My yet.
        Assert.False((await VerifyAsync(ps)).GetProperty("ok").GetBoolean());

        var iis = await CreateTargetAsync(client, "Iis", host.Config(new { sites = new[] { new { siteName = "Default Web Site", bindingIp = "*", bindingPort = 8443, sniHostHeader = "www.corp.test" } } }), certId);
        // The store target holds a certificate from the server's own CA and replaces it on renewal.
        var (privateId, issuedId) = await PrivateCertificateAsync(client, "store.corp.test");
        // The store target is posted directly with internalCertId, a certificate issued by the
        // server's CA, because CreateTargetAsync binds a public certificate.
        var store = (await Json(await client.PostAsJsonAsync("/bff/deployment-targets", new { name = "store", type = "WindowsCertStore", removeOldCertFromStore = true,
            configJson = host.Config(new { storeName = "WebHosting", serviceToRestart = "W3SVC" }), internalCertId = issuedId }))).GetProperty("id").GetGuid();
        Assert.Contains("'Default Web Site' (*:8443, SNI www.corp.test)", (await DeployAsync(client, iis, seconds: 60)).GetProperty("results")[0].GetProperty("notes").GetString());
        // The thumbprint deployed before renewal is kept, so it can be checked against the store
        // after the renewal is deployed.
        var replaced = (await DeployAsync(client, store, seconds: 60)).GetProperty("certificateThumbprint").GetString()!;
        // IIS imported it into My and bound the site; the store target put it in WebHosting.
        foreach (var id in new[] { iis, store, ps })
        {
            var verify = await VerifyAsync(id);
            Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());
        }

        // The renewal is deployed in its place; the replaced certificate is gone from the store.
        await Json(await client.PostAsync($"/bff/private-certs/{privateId}/renew", null));
        Assert.NotEqual(replaced, (await DeployAsync(client, store, seconds: 60)).GetProperty("certificateThumbprint").GetString());
        Assert.True((await VerifyAsync(store)).GetProperty("ok").GetBoolean());
        using (var scope = server.Services.CreateScope())
        {
            var target = (await scope.ServiceProvider.GetRequiredService<IDeploymentTargetRepository>().GetByIdAsync(store))!;
            // The connectivity service is asked directly about the old thumbprint. It must fail
            // because the target was created with removeOldCertFromStore set to true.
            var old = await scope.ServiceProvider.GetRequiredService<IDeploymentConnectivityService>().VerifyDeploymentAsync(target.Type, target.ConfigJson, replaced);
            Assert.False(old.Success, old.Message);
        }

        // A wrong password: WinRM answers 401 and the run fails.
        await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{ps}", new { configJson = host.Config(new { script = "x" }, "wrong") }));
        var denied = await DeployAsync(client, ps, succeeds: false, seconds: 60);
        Assert.Contains("WinRM HTTP 401", denied.GetProperty("results")[0].GetProperty("errorMessage").GetString());
        await RemoveTargetsAsync(iis, store, ps);
    }

    [Fact]
    public async Task J44_DeployAndVerifyAdfsRdsAndSqlServerTargets()
    {
        var client = await server.ClientAsync();
        using var host = WindowsHost.Start();
        using var proxy = WindowsHost.Start(webApplicationProxy: true);
        var (certId, thumbprint) = await SavePublicCertificateAsync("fs.corp.test");
        var adfs = await CreateTargetAsync(client, "Adfs", host.Config(new { adfsName = "fs.corp.test" }), certId);
        var sql = await CreateTargetAsync(client, "SqlServer", host.Config(new { instanceName = "MSSQLSERVER", forceEncryption = true }), certId);
        var rd = await CreateTargetAsync(client, "RdSessionHost", host.Config(new { requireTls = true }), certId);
        // An empty type deploys the target as it was created. A non-empty type first retypes the
        // rd target, so one target walks through the RD roles and then becomes a proxy target on
        // the second host.
        foreach (var (id, type) in new[] { (adfs, ""), (sql, ""), (rd, ""), (rd, "RdGateway"), (rd, "RdWebAccess"), (rd, "RdConnectionBroker"), (rd, "AdfsWebProxy") })
        {
            // The other RD roles of the same host, the broker's deployment among them; then a Web Application Proxy host.
            if (type != "") await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{id}", new { type, configJson = (type == "AdfsWebProxy" ? proxy : host).Config(new { connectionBroker = "winhost" }) }));
            var run = await DeployAsync(client, id, seconds: 60);
            // Every deployment must install the one public certificate saved above.
            Assert.Equal(thumbprint, run.GetProperty("certificateThumbprint").GetString());
            var verify = await VerifyAsync(id);
            Assert.True(verify.GetProperty("ok").GetBoolean(), type + verify);
        }

        // A wrong instance is reported by the host; a wrong password ends at 401.
        await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{sql}", new { configJson = host.Config(new { instanceName = "SQLEXPRESS" }) }));
        Assert.Contains("instance 'SQLEXPRESS' not found", (await DeployAsync(client, sql, succeeds: false, seconds: 60)).GetProperty("results")[0].GetProperty("errorMessage").GetString());
        await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{adfs}", new { configJson = host.Config(new { adfsName = "fs.corp.test" }, "wrong") }));
        Assert.Contains("WinRM HTTP 401", (await DeployAsync(client, adfs, succeeds: false, seconds: 60)).GetProperty("results")[0].GetProperty("errorMessage").GetString());
        // The AD FS host is no proxy: the proxy deployment fails there.
        await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{rd}", new { configJson = host.Config() }));
        Assert.Contains("'WebApplicationProxy' was not loaded", (await DeployAsync(client, rd, succeeds: false, seconds: 60)).GetProperty("results")[0].GetProperty("errorMessage").GetString());
        await RemoveTargetsAsync(adfs, rd, sql);
    }

    [Fact]
    public async Task J43_DiscoverIisSqlAdfsAndRdsOnAWindowsHost()
    {
        var client = await server.ClientAsync();
        using var host = WindowsHost.Start();
        // A failed discovery is accepted only when the configuration contains "wrong", which comes
        // from the wrong password in encryptedPassword.
        async Task<JsonElement> Discover(string kind, string configJson, string? type = null)
        {
            var found = await Json(await client.PostAsJsonAsync($"/bff/deployment-targets/{kind}/discover", new { configJson, type }));
            Assert.True(found.GetProperty("ok").GetBoolean() || configJson.Contains("wrong"), found.ToString());
            return found;
        }

        var site = (await Discover("iis", host.Config())).GetProperty("sites")[0];
        Assert.Equal(("Default Web Site", "https", 443), (site.GetProperty("site").GetString(), site.GetProperty("protocol").GetString(), site.GetProperty("port").GetInt32()));
        var instance = (await Discover("sql", host.Config())).GetProperty("instances")[0];
        Assert.Equal(("MSSQLSERVER", "NT Service\\MSSQLSERVER"), (instance.GetProperty("instanceName").GetString(), instance.GetProperty("serviceAccount").GetString()));
        var adfs = await Discover("adfs", host.Config());
        Assert.Equal("fs.corp.test", adfs.GetProperty("federationServiceName").GetString());
        // The AD FS binding on fs.corp.test:443 must carry the same thumbprint as the service
        // communications certificate.
        Assert.Contains(adfs.GetProperty("sslBindings").EnumerateArray(), b => b.GetProperty("hostPort").GetString() == "fs.corp.test:443"
            && b.GetProperty("thumbprint").GetString() == adfs.GetProperty("serviceCommsThumbprint").GetString());
        var rds = await Discover("rds", host.Config(), "RdSessionHost");
        Assert.Equal("RDS-RD-Server", rds.GetProperty("localRoles")[0].GetString());
        // The session host thumbprint must be 40 uppercase hex digits.
        Assert.Matches("^[0-9A-F]{40}$", rds.GetProperty("sessionHostThumbprint").GetString());

        var denied = await Discover("sql", host.Config(password: "wrong"));
        Assert.Contains("WinRM HTTP 401", denied.GetProperty("message").GetString());
    }

    [Fact]
    public async Task J35_PushTheAgentToAWindowsHostOverWinRm()
    {
        var client = await server.ClientAsync();
        // The push probes the fixed WinRM ports of the machine it is given.
        using var host = WindowsHost.Start("127.0.0.2", 5986);
        (await client.PutAsJsonAsync("/bff/settings/", new { serverUrl = "127.0.0.1" })).EnsureSuccessStatusCode();
        // The agent the installer starts registers under the machine's name.
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IDeviceRepository>().SaveAsync(new Device { Fqdn = "127.0.0.2", IsActive = true, RegisteredAt = DateTime.UtcNow });

        // Polls the job once a second, up to 121 times (about two minutes). It returns the first
        // host's entry even if the job never reached Completed, so the asserts then report its
        // state.
        async Task<JsonElement> Rollout(AgentRolloutJobMode mode, string password)
        {
            var id = (await Json(await client.PostAsJsonAsync("/bff/agent-rollout/jobs", new { mode, hosts = new[] { "127.0.0.2" }, username = User, password })))
                .GetProperty("id").GetGuid();
            for (var i = 0; ; i++)
            {
                await Task.Delay(1000);
                var job = await Json(await client.GetAsync($"/bff/agent-rollout/jobs/{id}"));
                if (job.GetProperty("status").GetString() == "Completed" || i == 120) return job.GetProperty("hosts")[0];
            }
        }

        var denied = await Rollout(AgentRolloutJobMode.Preflight, "wrong");
        Assert.Equal("AccessDenied", denied.GetProperty("preflightStatus").GetString());
        var installed = await Rollout(AgentRolloutJobMode.Install, Password);
        Assert.True(installed.GetProperty("enrolled").GetBoolean(), installed.ToString());
        Assert.Equal((0, "1.2.3"), (installed.GetProperty("msiExitCode").GetInt32(), installed.GetProperty("installedVersion").GetString()));
        // The host now has the agent: a preflight finds it.
        Assert.Equal("AgentPresent", (await Rollout(AgentRolloutJobMode.Preflight, Password)).GetProperty("preflightStatus").GetString());
    }

    /// <summary>
    /// Posts the verify call for a target and returns its JSON body, which must be a success
    /// status; callers read its ok flag.
    /// </summary>
    async Task<JsonElement> VerifyAsync(Guid targetId) =>
        await Json(await (await server.ClientAsync()).PostAsync($"/bff/deployment-targets/{targetId}/verify", null));

    // The free tier holds three targets: each test removes its own.
    async Task RemoveTargetsAsync(params Guid[] ids)
    {
        // Delete responses are not checked.
        foreach (var id in ids) await (await server.ClientAsync()).DeleteAsync($"/bff/deployment-targets/{id}");
    }

    async Task<(Guid Id, string Thumbprint)> SavePublicCertificateAsync(string cn)
    {
        // The certificate is stored through the DeploymentJobTests helper; its thumbprint is then
        // read back from the repository for the asserts.
        var id = await DeploymentJobTests.SavePublicCertificateAsync(server.Services, cn);
        using var scope = server.Services.CreateScope();
        return (id, (await scope.ServiceProvider.GetRequiredService<IPublicCertificateRepository>().GetByIdAsync(id))!.Thumbprint);
    }

    /// <summary>The Windows-host stand-in on a loopback address; it accepts only the test's credential.</summary>
    sealed class WindowsHost : IDisposable
    {
        readonly StandIn _standIn;

        WindowsHost(StandIn standIn) => _standIn = standIn;

        public static WindowsHost Start(string bind = "127.0.0.1", int? port = null, bool webApplicationProxy = false)
        {
            // Without a port a free one is picked; the push test passes 5986 instead.
            var p = port ?? FreePort();
            return new WindowsHost(StandIn.Run("python3",
                [StandIn.PathOf("windows-host/server.py"), "--bind", bind, "--port", p.ToString(), "--user", User, "--password", Password,
                 .. webApplicationProxy ? ["--web-application-proxy"] : Array.Empty<string>()], p, bind));
        }

        /// <summary>A target config for this host over HTTPS; the console protects the password on save.</summary>
        public string Config(object? extra = null, string password = Password)
        {
            // The extra object's properties come first; the connection keys set after it overwrite
            // any same-named ones.
            var config = JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject();
            config["host"] = "127.0.0.1";
            config["winRmPort"] = _standIn.Port;
            config["ignoreCertErrors"] = true;
            config["username"] = User;
            config["encryptedPassword"] = password;
            return config.ToJsonString();
        }

        public void Dispose() => _standIn.Dispose();
    }
}
