/*
 * Drives the deployment-target endpoints through the KestrelServer fixture shared with
 * DeploymentJobTests, against Python appliance servers started one per test on a free loopback
 * port. Each test first checks the connection with a wrong and then a right credential. It then
 * creates a target bound to a newly saved public certificate, deploys to it and verifies it.
 * Finally it counts the runs recorded for that target.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// Deployment jobs (test-connection, discovery, deploy, verify, run history) for the HTTPS appliance
/// targets, each against its stand-in under stubs/ started by the test, through the real Program.
/// </summary>
public class ApplianceJobTests : IClassFixture<DeploymentJobTests.KestrelServer>
{
    readonly DeploymentJobTests.KestrelServer _server;

    public ApplianceJobTests(DeploymentJobTests.KestrelServer server) => _server = server;

    [Fact]
    public async Task Ivanti_connect_secure_tests_discovers_deploys_twice_and_verifies()
    {
        // The fixture exposes its client as a task, so each test awaits it before use.
        var client = await _server.Client;
        // Arguments after the port are the user, password and realm the Ivanti server script is
        // started with.
        using var ivanti = StartAppliance("ivanti", "admin", "Ivanti-Passw0rd", "Admin Users");
        // Config varies only the password, so the wrong-password and right-password calls differ
        // in nothing else.
        string Config(string password) => JsonSerializer.Serialize(new
        {
            host = "127.0.0.1", port = ivanti.Port, username = "admin", encryptedPassword = password, realm = "Admin Users", bindExternalInterface = true, skipTlsVerification = true,
        });

        Assert.False(await TestConnectionAsync(client, "IvantiConnectSecure", Config("wrong")));
        Assert.True(await TestConnectionAsync(client, "IvantiConnectSecure", Config("Ivanti-Passw0rd")));
        var discovered = await Json(await client.PostAsJsonAsync("/bff/deployment-targets/ivanti/discover", new { configJson = Config("Ivanti-Passw0rd") }));
        Assert.True(discovered.GetProperty("ok").GetBoolean(), discovered.ToString());
        // Discovery must report the three interface kinds in exactly this order.
        Assert.Equal(["Internal", "External", "Management"], discovered.GetProperty("interfaces").EnumerateArray().Select(i => i.GetProperty("kind").GetString()));

        // The target is deployed twice: the first run's notes must contain "Assignment confirmed"
        // and the second run's notes "Replaced the existing copy".
        var id = await CreateTargetAsync(client, "IvantiConnectSecure", Config("Ivanti-Passw0rd"));
        // The second run finds its own copy bound to the external port: it releases and replaces it.
        foreach (var note in new[] { "Assignment confirmed", "Replaced the existing copy" })
            Assert.Contains(note, (await DeployAsync(client, id)).GetProperty("results")[0].GetProperty("notes").GetString());
        // Two deploys were recorded, so runs is 2.
        await VerifyAsync(client, id, runs: 2);
    }

    [Fact]
    public async Task Sophos_firewall_tests_deploys_to_webadmin_and_verifies()
    {
        var client = await _server.Client;
        using var sophos = StartAppliance("sophos", "admin", "Sophos-Passw0rd");
        string Config(string password) => JsonSerializer.Serialize(new
        {
            host = "127.0.0.1", port = sophos.Port, username = "admin", encryptedPassword = password, certificateName = "teldabex web", skipTlsVerification = true,
        });

        Assert.False(await TestConnectionAsync(client, "SophosXg", Config("wrong")));
        Assert.True(await TestConnectionAsync(client, "SophosXg", Config("Sophos-Passw0rd")));
        // SophosXg is stored as SophosFirewall.
        var id = await CreateTargetAsync(client, "SophosXg", Config("Sophos-Passw0rd"));
        // Reading the target back shows the type name under which it was stored.
        Assert.Equal("SophosFirewall", (await Json(await client.GetAsync($"/bff/deployment-targets/{id}"))).GetProperty("type").GetString());
        Assert.Contains("Applied to the WebAdmin console", (await DeployAsync(client, id)).GetProperty("results")[0].GetProperty("notes").GetString());
        await VerifyAsync(client, id, runs: 1);
    }

    [Fact]
    public async Task Autologon_manager_refuses_a_wrong_admin_token_then_takes_and_serves_the_certificate()
    {
        var client = await _server.Client;
        using var manager = StartAppliance("autologon-manager", "Admin-Token-1");
        string Config(string token) => JsonSerializer.Serialize(new { host = "127.0.0.1", port = manager.Port, encryptedAdminToken = token, skipTlsVerification = true });

        Assert.True(await TestConnectionAsync(client, "SyvanexAutologonManager", Config("Admin-Token-1")));
        // The target is created with a wrong token on purpose, so the first deploy meets a 401
        // from the manager server.
        var id = await CreateTargetAsync(client, "SyvanexAutologonManager", Config("wrong"));
        Assert.Contains("(401)", (await DeployAsync(client, id, succeeds: false)).GetProperty("results")[0].GetProperty("errorMessage").GetString());
        // PUT replaces the configuration with the right token before the second deploy.
        await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{id}", new { configJson = Config("Admin-Token-1") }));
        Assert.Contains("new certificate is being served", (await DeployAsync(client, id)).GetProperty("results")[0].GetProperty("notes").GetString());
        // The failed deploy is recorded as a run too, so one failure plus one success gives runs:
        // 2.
        await VerifyAsync(client, id, runs: 2);
    }

    static async Task<bool> TestConnectionAsync(HttpClient client, string type, string configJson)
    {
        var result = await Json(await client.PostAsJsonAsync("/bff/deployment-targets/test-connection", new { type, configJson }));
        // Only the ok flag is returned; the rest of the test-connection response is ignored.
        return result.GetProperty("ok").GetBoolean();
    }

    // A target bound to a fresh public certificate.
    async Task<Guid> CreateTargetAsync(HttpClient client, string type, string configJson) =>
        await Shared.CreateTargetAsync(client, type, configJson,
            await DeploymentJobTests.SavePublicCertificateAsync(_server.Services, $"{type.ToLowerInvariant()}.corp.test"));

    // Verify reads the served certificate off the stand-in's TLS port.
    static async Task VerifyAsync(HttpClient client, Guid id, int runs)
    {
        var verify = await Json(await client.PostAsync($"/bff/deployment-targets/{id}/verify", null));
        Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());
        // runs counts the entries under deployment-runs/by-target. Verify does not add one, since
        // the Ivanti test expects 2 after two deploys and a verify.
        Assert.Equal(runs, (await Json(await client.GetAsync($"/bff/deployment-runs/by-target/{id}"))).GetArrayLength());
    }

    /// <summary>An appliance stand-in (stubs/{folder}/server.py PORT …) on a free loopback port.</summary>
    static StandIn StartAppliance(string folder, params string[] args)
    {
        // The same port goes to StandIn and is also the script's first argument; for example, port
        // 5123 starts ivanti/server.py 5123 admin Ivanti-Passw0rd "Admin Users".
        var port = FreePort();
        return StandIn.Start($"{folder}/server.py", port, [port.ToString(), .. args]);
    }
}
