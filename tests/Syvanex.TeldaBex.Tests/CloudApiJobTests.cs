using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The DNS-01 providers (Cloudflare, Route 53, Azure DNS) and the Google and Microsoft mail senders
/// (J39, J40, J49) through the real Program, against stubs/cloud-apis. Their host names are fixed,
/// so this process reaches the stand-in the way a server started with it does: HTTPS_PROXY points
/// at it and SSL_CERT_FILE at the system bundle plus its CA. HttpClient and the trust store read
/// both once per process, so they are set as the test assembly loads, in the native environment too
/// (the trust store reads SSL_CERT_FILE with getenv); NO_PROXY keeps the loopback calls of every
/// other test direct (.NET's environment proxy does not skip loopback by itself; 127.0.0.2 is the
/// host WindowsHostJobTests pushes the agent to).
/// </summary>
public class CloudApiJobTests : IClassFixture<DeploymentJobTests.KestrelServer>
{
    static readonly string Dir = Directory.CreateTempSubdirectory("teldabex-cloud-apis-").FullName;
    static readonly int ProxyPort = FreePort();

#pragma warning disable CA2255 // a test assembly: the environment must be set before any HTTPS call
    [ModuleInitializer]
    internal static void UseCloudApiStandIn()
    {
        Process.Start("python3", $"{StandIn.PathOf("cloud-apis/server.py")} --dir {Dir}")!.WaitForExit();
        foreach (var (name, value) in new[] { ("HTTPS_PROXY", $"http://127.0.0.1:{ProxyPort}"), ("NO_PROXY", "localhost,127.0.0.1,127.0.0.2,[::1]"),
            ("SSL_CERT_FILE", Path.Combine(Dir, "bundle.pem")) })
        {
            Environment.SetEnvironmentVariable(name, value);
            setenv(name, value, 1);
        }
    }
#pragma warning restore CA2255

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    readonly DeploymentJobTests.KestrelServer _server;

    public CloudApiJobTests(DeploymentJobTests.KestrelServer server) => _server = server;

    /// <summary>The stand-in with these provider accounts (stubs/cloud-apis/server.py names the fields).</summary>
    static StandIn StartStandIn(object accounts, params string[] extra)
    {
        var config = Path.Combine(Dir, "accounts.json");
        File.WriteAllText(config, JsonSerializer.Serialize(accounts));
        return StandIn.Start("cloud-apis/server.py", ProxyPort, ["--dir", Dir, "--port", ProxyPort.ToString(), "--config", config, .. extra]);
    }

    static async Task<JsonElement> ReadBackAsync(string what) =>
        await Json(await new HttpClient().GetAsync($"http://127.0.0.1:{ProxyPort}/{what}"));

    [Fact]
    public async Task J39_J40_DnsProvidersTestAndIssueOverDns01()
    {
        var client = await _server.Client;
        // pebble-challtestsrv (Debian pebble) is pebble's resolver; the stand-in feeds it each TXT change.
        int dns = FreePort(), management = FreePort();
        using var resolver = StandIn.Run("pebble-challtestsrv",
            ["-dns01", $"127.0.0.1:{dns}", "-management", $"127.0.0.1:{management}", "-http01=", "-https01=", "-tlsalpn01="], management);
        using var stub = StartStandIn(new
        {
            zones = new Dictionary<string, string> { ["corp.test"] = "Z1CORPTEST", ["lab.test"] = "Z2LABTEST" },
            cloudflareToken = "cf-token",
            aws = new { accessKeyId = "AKIATELDABEX", secretAccessKey = "aws-secret" },
            entra = new { tenant = "tenant-1", clientId = "client-1", clientSecret = "entra-secret" },
            azure = new { subscription = "sub-1", resourceGroup = "dns-rg" },
        }, "--challtestsrv", $"http://127.0.0.1:{management}");
        using var pebble = Pebble.Start(FreePort(), $"127.0.0.1:{dns}");
        var account = await Json(await pebble.RetryAsync(() => client.PostAsJsonAsync("/bff/apps/connections", new
        {
            name = "dns01", email = "ops@corp.test", provider = "Custom", customDirectoryUrl = pebble.DirectoryUrl, registerNow = true,
        })));
        var providers = new (string Type, Func<string, object> Fields, string Refused, string Reached)[]
        {
            ("Cloudflare", s => new { name = "cf", providerType = "Cloudflare", cloudflareApiToken = s, cloudflareZoneId = "Z1CORPTEST" }, "Authentication failed (401)", "write access"),
            ("Route53", s => new { name = "r53", providerType = "Route53", route53AccessKeyId = "AKIATELDABEX", route53SecretAccessKey = s,
                route53HostedZoneId = "Z1CORPTEST" }, "Secret Access Key is wrong", "write access"),
            ("AzureDns", s => new { name = "az", providerType = "AzureDns", azureTenantId = "tenant-1", azureClientId = "client-1",
                azureClientSecret = s, azureSubscriptionId = "sub-1", azureResourceGroup = "dns-rg", azureZoneName = "corp.test" }, "authentication failed (401)", "reachable"),
        };
        foreach (var (type, fields, refused, reached) in providers)
        {
            var id = (await Json(await client.PostAsJsonAsync("/bff/apps/connections/dns-providers", fields("wrong-secret")))).GetProperty("id").GetGuid();
            var wrong = await Json(await client.PostAsync($"/bff/apps/connections/dns-providers/{id}/test", null));
            Assert.False(wrong.GetProperty("success").GetBoolean(), type);
            Assert.Contains(refused, wrong.GetProperty("message").GetString());
            await Json(await client.PutAsJsonAsync($"/bff/apps/connections/dns-providers/{id}",
                fields(type switch { "Cloudflare" => "cf-token", "Route53" => "aws-secret", _ => "entra-secret" })));
            var test = await Json(await client.PostAsync($"/bff/apps/connections/dns-providers/{id}/test", null));
            Assert.True(test.GetProperty("success").GetBoolean(), test.ToString());
            Assert.Contains(reached, test.GetProperty("message").GetString());
            // A blank secret on the edit form keeps the stored one.
            await Json(await client.PutAsJsonAsync($"/bff/apps/connections/dns-providers/{id}", fields("")));
            Assert.True((await Json(await client.PostAsync($"/bff/apps/connections/dns-providers/{id}/test", null))).GetProperty("success").GetBoolean(), type);

            // The order publishes _acme-challenge through the provider, pebble reads it from its resolver.
            var name = type.ToLowerInvariant() + ".corp.test";
            if (type == "Route53")
            {
                // With no zone id set, Route 53 finds the name's zone itself: the account's second one.
                name = "route53.lab.test";
                await Json(await client.PutAsJsonAsync($"/bff/apps/connections/dns-providers/{id}",
                    new { name = "r53", providerType = "Route53", route53AccessKeyId = "AKIATELDABEX", route53SecretAccessKey = "aws-secret" }));
            }
            var order = await Json(await client.PostAsJsonAsync("/bff/apps/certificates", new
            {
                commonName = name, additionalDomains = Array.Empty<string>(), acmeAccountId = account.GetProperty("id").GetGuid(),
                challengeType = "Dns01", keyAlgorithm = "EcdsaP256", dnsProviderId = id,
            }));
            var certId = order.GetProperty("id").GetGuid();
            Assert.Contains((await ReadBackAsync("records")).EnumerateArray(), r => r.GetProperty("name").GetString() == "_acme-challenge." + name);
            await Json(await client.PostAsync($"/bff/apps/certificates/{certId}/acknowledge", null));
            var issued = false;
            for (var i = 0; i < 60 && !issued; i++)
            {
                issued = (await Json(await client.PostAsync($"/bff/apps/certificates/{certId}/poll", null))).GetProperty("issued").GetBoolean();
                if (!issued) await Task.Delay(250);
            }
            Assert.True(issued, type);
            using var leaf = X509Certificate2.CreateFromPem(await client.GetStringAsync($"/bff/apps/certificates/{certId}/download"));
            Assert.Equal(name, leaf.GetNameInfo(X509NameType.DnsName, false));
            // Issued: the challenge record is removed again.
            Assert.Empty((await ReadBackAsync("records")).EnumerateArray());
        }
    }

    [Fact]
    public async Task J49_TestMailThroughGoogleAndMicrosoft()
    {
        var client = await _server.Client;
        using var stub = StartStandIn(new
        {
            google = new { clientId = "google-client", clientSecret = "google-secret", refreshToken = "google-refresh" },
            entra = new { tenant = "tenant-1", clientId = "graph-client", clientSecret = "graph-secret" },
        });
        await Json(await client.PutAsJsonAsync("/api/admin/mail", new
        {
            provider = "Google", fromName = "PKI", fromAddress = "pki@corp.test", toAddresses = Array.Empty<string>(),
            googleClientId = "google-client", googleClientSecret = "google-secret", googleRefreshToken = "google-refresh",
        }));
        await Json(await client.PostAsJsonAsync("/bff/settings/mail/test", new { toAddress = "admin@corp.test" }));
        await Json(await client.PutAsJsonAsync("/api/admin/mail", new
        {
            provider = "Microsoft", fromName = "PKI", fromAddress = "pki@corp.test", toAddresses = Array.Empty<string>(),
            microsoftTenantId = "tenant-1", microsoftClientId = "graph-client", microsoftClientSecret = "graph-secret",
        }));
        await Json(await client.PostAsJsonAsync("/bff/settings/mail/test", new { toAddress = "ops@corp.test" }));

        var mails = (await ReadBackAsync("mail")).EnumerateArray()
            .Select(m => (m.GetProperty("provider").GetString(), m.GetProperty("from").GetString()!.Contains("pki@corp.test"),
                m.GetProperty("to")[0].GetString(), m.GetProperty("subject").GetString()));
        Assert.Equal(new[]
        {
            ("google", true, "admin@corp.test", "Syvanex TeldaBex — Mail Settings Test"),
            ("microsoft", true, "ops@corp.test", "Syvanex TeldaBex — Mail Settings Test"),
        }, mails);
    }
}
