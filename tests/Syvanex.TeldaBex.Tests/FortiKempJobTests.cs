/*
 * Drives FortiGate, FortiADC and Kemp LoadMaster targets through the HTTP API of the shared
 * KestrelServer fixture. Each test writes a JSON state file, starts the matching Python script on
 * loopback ports from FreePort, and builds the target config that points at it. It then checks
 * test-connection with a good and a wrong credential, discovery, deploy, verify and run history.
 * AssertRunHistoryAndWrongCredentialAsync always runs after a target's first deploy. It relies on
 * that order, because it expects exactly one run in the history. TargetAsync and Post are thin
 * helpers: the first saves a public certificate for a CN through the server's services and creates
 * a target for it, and the second posts JSON and parses the reply.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// Appliance targets (J43, J44) through the real Program, signed in as the built-in admin: FortiGate
/// over SSH to its FortiOS CLI, FortiADC and Kemp LoadMaster over their HTTPS APIs, each answered by
/// its stand-in under stubs/ that the test starts on loopback. Each family runs test-connection,
/// discovery, deploy, verify and run history, and a wrong credential that must fail.
/// </summary>
public class FortiKempJobTests : IClassFixture<DeploymentJobTests.KestrelServer>
{
    /// <summary>
    /// The class fixture is shared by every test in this class, so all three appliance tests use
    /// one server and one database.
    /// </summary>
    readonly DeploymentJobTests.KestrelServer _server;

    public FortiKempJobTests(DeploymentJobTests.KestrelServer server) => _server = server;

    [Fact]
    public async Task J44_FortiGateOverItsSshCli()
    {
        var client = await _server.Client;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var state = Path.Combine(dir, "fortigate.json");
        var guiPort = FreePort();
        // The four-dollar raw string interpolates only {{{{guiPort}}}}, so the JSON's own braces
        // stay literal. admin-sport is set to guiPort, the same port the serve process listens on,
        // so the admin GUI that verify checks can be reached.
        File.WriteAllText(state, $$$$"""
            {"system global":{"hostname":"fgt-lab","admin-sport":"{{{{guiPort}}}}"},"vpn ssl settings":{"status":"enable"},
             "firewall vip":{"web-vip":{"extip":"127.0.0.1","extport":"443","ssl-certificate":"factory"}}}
            """);
        // ForceCommand sends every SSH session to the CLI script with this state file, so whatever
        // the executor types over SSH reads and changes that JSON.
        using var sshd = DeploymentJobTests.Sshd.Start($"ForceCommand python3 {StandIn.PathOf("fortios-cli/fortios_cli.py")} {state}");
        using var gui = StandIn.Start("fortios-cli/fortios_cli.py", guiPort, "serve", state);
        // Besides the SSH connection details, the config names the certificate teldabex-web, turns
        // on the SSL-VPN update and selects web-vip with the certificate it currently expects,
        // factory, which is the value in the state file.
        var config = sshd.Config(new { certificateName = "teldabex-web", updateSslVpnCert = true, selectedVips = new[] { new { name = "web-vip", expectedCertificate = "factory" } } });
        // The sshd takes keys only, so any password is refused.
        var wrong = JsonNode.Parse(config)!.AsObject();
        (wrong["credentialType"], wrong["encryptedPassword"]) = ("Password", "wrong");

        // FortiGateFirewall and Fortinet must both pass test-connection with the same config.
        foreach (var type in new[] { "FortiGateFirewall", "Fortinet" })
        {
            var test = await Post(client, "/bff/deployment-targets/test-connection", new { type, configJson = config });
            Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        }
        Assert.False((await Post(client, "/bff/deployment-targets/test-connection", new { type = "FortiGateFirewall", configJson = wrong.ToJsonString() })).GetProperty("ok").GetBoolean());
        var found = await Post(client, "/bff/deployment-targets/fortigate/discover", new { configJson = config });
        // Discovery reads these values straight from the state file: hostname fgt-lab, and factory
        // as the certificate of the first VIP.
        Assert.Equal(("fgt-lab", "factory"), (found.GetProperty("hostname").GetString(), found.GetProperty("vips")[0].GetProperty("certificate").GetString()));

        var id = await TargetAsync(client, "FortiGateFirewall", config, "fgt.corp.test");
        await DeployAsync(client, id, seconds: 120);
        var verify = await Post(client, $"/bff/deployment-targets/{id}/verify", new { });
        Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());
        // The count of three matches the one selected VIP, the SSL-VPN setting turned on by
        // updateSslVpnCert, and the admin GUI, which all now point at teldabex-web.
        Assert.Contains("3 consumer(s) use certificate 'teldabex-web'; the admin GUI", verify.GetProperty("message").GetString());
        // The Fortinet discover route reads the same device and must now report teldabex-web as
        // the management certificate and in its list of names.
        var fortinet = await Post(client, "/bff/deployment-targets/fortinet/discover", new { configJson = config });
        Assert.Equal("teldabex-web", fortinet.GetProperty("managementCertificate").GetString());
        Assert.Contains("teldabex-web", fortinet.GetProperty("certificateNames").EnumerateArray().Select(n => n.GetString()));

        // A Fortinet target is stored as FortiGateFirewall and deployed by the FortiGate executor.
        var fortinetId = await AssertRunHistoryAndWrongCredentialAsync(client, id, "Fortinet", wrong.ToJsonString(), "fgt.corp.test");
        Assert.Equal("FortiGateFirewall", (await Json(await client.GetAsync($"/bff/deployment-targets/{fortinetId}"))).GetProperty("type").GetString());
    }

    [Fact]
    public async Task J44_FortiAdcOverItsRestApi()
    {
        var client = await _server.Client;
        var state = Path.Combine(Directory.CreateTempSubdirectory().FullName, "fortiadc.json");
        // The certificate chain web-vs, then web-profile, then web-group is what ties the virtual
        // server to the group member that the deploy replaces. Group member 1 and the management
        // certificate both start out empty.
        File.WriteAllText(state, """
            {"global":{"hostname":"adc-lab","https-server-cert":""},"local":[],"ca":[],"groups":{"web-group":{"1":""}},
             "profiles":[{"mkey":"web-profile","local_certificate_group":"web-group"}],
             "vservers":[{"mkey":"web-vs","address":"127.0.0.1","port":443,"client_ssl_profile":"web-profile","status":"enable"}]}
            """);
        var port = FreePort();
        // The server accepts only admin with adc-secret, so Config("wrong") must fail
        // test-connection.
        using var adc = StandIn.Start("fortiadc/fortiadc.py", port, port.ToString(), state, "admin", "adc-secret");
        // Config changes only the password, so the good and the wrong configs differ in nothing
        // else. The selected group and member match web-group and member 1 in the state file.
        string Config(string password) => JsonSerializer.Serialize(new
        {
            host = "127.0.0.1", port, username = "admin", encryptedPassword = password, skipTlsVerification = true, updateManagementCert = true,
            selectedCertificateGroups = new[] { new { groupName = "web-group", memberId = "1" } },
        });

        var test = await Post(client, "/bff/deployment-targets/test-connection", new { type = "FortiAdc", configJson = Config("adc-secret") });
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Contains("adc-lab", test.GetProperty("message").GetString());
        Assert.False((await Post(client, "/bff/deployment-targets/test-connection", new { type = "FortiAdc", configJson = Config("wrong") })).GetProperty("ok").GetBoolean());
        var found = await Post(client, "/bff/deployment-targets/fortiadc/discover", new { configJson = Config("adc-secret") });
        // usedBy names web-vs because discovery follows the profile link from the virtual server
        // to the group.
        Assert.Contains("web-vs", found.GetProperty("certificateGroups")[0].GetProperty("usedBy").GetString());

        // A certificate from the server's own CA.
        var (_, issuedId) = await PrivateCertificateAsync(client, "adc.corp.test");
        // This target is created with internalCertId rather than a saved public certificate, so
        // the deploy pushes a certificate issued by the server itself.
        var id = (await Post(client, "/bff/deployment-targets", new { name = "adc", type = "FortiAdc", configJson = Config("adc-secret"), internalCertId = issuedId })).GetProperty("id").GetGuid();
        await DeployAsync(client, id, seconds: 120);
        var verify = await Post(client, $"/bff/deployment-targets/{id}/verify", new { });
        Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());
        found = await Post(client, "/bff/deployment-targets/fortiadc/discover", new { configJson = Config("adc-secret") });
        // With updateManagementCert on, the deploy puts one certificate both in group member 1 and
        // on management. Its name contains adc-corp-test-, which is the CN adc.corp.test with its
        // dots turned into dashes.
        Assert.Equal(found.GetProperty("managementCertificate").GetString(), found.GetProperty("certificateGroups")[0].GetProperty("currentCertificate").GetString());
        Assert.Contains("adc-corp-test-", found.GetProperty("managementCertificate").GetString());

        // This runs before the redeploy, while the target still has exactly one run.
        await AssertRunHistoryAndWrongCredentialAsync(client, id, "FortiAdc", Config("wrong"), "adc.corp.test");
        // A redeploy finds the same certificate already stored.
        await DeployAsync(client, id, seconds: 120);
    }

    [Fact]
    public async Task J44_KempLoadMasterOverItsApi()
    {
        var client = await _server.Client;
        var state = Path.Combine(Directory.CreateTempSubdirectory().FullName, "kemp.json");
        var (port, vsPort) = (FreePort(), FreePort());
        // The virtual service listens on vsPort and has an empty CertFile. The selected service in
        // Config matches it on address, port, protocol and nickname.
        File.WriteAllText(state, $$"""
            {"params":{"version":"7.2.60","serialnumber":"LM-1","hostname":"lm-lab","admincert":""},"certs":{},"intermediates":{},
             "vs":[{"Index":1,"VSAddress":"127.0.0.1","VSPort":"{{vsPort}}","Protocol":"tcp","NickName":"web","SSLAcceleration":"Y","CertFile":"","Status":"Up","MasterVSID":"0"}]}
            """);
        // The server takes user bal with lm-secret over Basic authentication and answers from the
        // state file.
        using var kemp = StandIn.Start("kemp/loadmaster.py", port, port.ToString(), state, "bal", "lm-secret");
        string Config(string password) => JsonSerializer.Serialize(new
        {
            host = "127.0.0.1", port, authMode = "Basic", username = "bal", encryptedPassword = password, tlsMode = "Insecure",
            applianceSerial = "LM-1", applyToManagement = true, pruneSupersededCertificate = true,
            selectedVirtualServices = new[] { new { address = "127.0.0.1", port = vsPort, protocol = "tcp", nickName = "web" } },
        });

        var test = await Post(client, "/bff/deployment-targets/test-connection", new { type = "KempLoadMaster", configJson = Config("lm-secret") });
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Contains("7.2.60", test.GetProperty("message").GetString());
        Assert.False((await Post(client, "/bff/deployment-targets/test-connection", new { type = "KempLoadMaster", configJson = Config("wrong") })).GetProperty("ok").GetBoolean());
        // A password with a letter outside ASCII signs in too.
        var utf8Port = FreePort();
        // A second server shares the state file but expects lm-sécret. The config copy is moved to
        // utf8Port, so the only thing tested is the non-ASCII password.
        using var utf8 = StandIn.Start("kemp/loadmaster.py", utf8Port, utf8Port.ToString(), state, "bal", "lm-sécret");
        var utf8Config = JsonNode.Parse(Config("lm-sécret"))!.AsObject();
        utf8Config["port"] = utf8Port;
        Assert.True((await Post(client, "/bff/deployment-targets/test-connection", new { type = "KempLoadMaster", configJson = utf8Config.ToJsonString() })).GetProperty("ok").GetBoolean());
        var found = await Post(client, "/bff/deployment-targets/kemp/discover", new { configJson = Config("lm-secret") });
        Assert.Equal(("LM-1", vsPort), (found.GetProperty("serial").GetString(), found.GetProperty("virtualServices")[0].GetProperty("port").GetInt32()));

        var id = await TargetAsync(client, "KempLoadMaster", Config("lm-secret"), "lm.corp.test");
        var run = await DeployAsync(client, id, seconds: 120);
        // Here 1/1 is the one selected virtual service, checked on its data path after the deploy.
        Assert.Contains("Data-path verified on 1/1", run.ToString());
        var verify = await Post(client, $"/bff/deployment-targets/{id}/verify", new { });
        Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());
        // Two fits the one virtual service plus the management interface, which applyToManagement
        // includes.
        Assert.Contains("served on 2/2", verify.GetProperty("message").GetString());

        await AssertRunHistoryAndWrongCredentialAsync(client, id, "KempLoadMaster", Config("wrong"), "lm.corp.test");
    }

    // The target's run is in its history; a second target with a wrong credential fails its run.
    async Task<Guid> AssertRunHistoryAndWrongCredentialAsync(HttpClient client, Guid id, string type, string wrongConfig, string cn)
    {
        // Exactly one run is expected, so this must be called after the target's first deploy and
        // before any second one.
        Assert.Single((await Json(await client.GetAsync($"/bff/deployment-runs/by-target/{id}"))).EnumerateArray());
        // The wrong-credential target gets a new public certificate for the same CN through
        // TargetAsync, so only its config differs.
        var wrongId = await TargetAsync(client, type, wrongConfig, cn);
        await DeployAsync(client, wrongId, succeeds: false, seconds: 120);
        return wrongId;
    }

    async Task<Guid> TargetAsync(HttpClient client, string type, string configJson, string cn) =>
        await CreateTargetAsync(client, type, configJson, await DeploymentJobTests.SavePublicCertificateAsync(_server.Services, cn));

    static async Task<JsonElement> Post(HttpClient client, string path, object body) => await Json(await client.PostAsJsonAsync(path, body));
}
