global using static Syvanex.TeldaBex.Tests.Shared;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace Syvanex.TeldaBex.Tests;

/// <summary>Helpers the test classes share.</summary>
static class Shared
{
    /// <summary>The test PostgreSQL server as its admin role; each test makes its own database there.</summary>
    public static readonly string PgAdmin = Environment.GetEnvironmentVariable("TELDABEX_TEST_PG")
        ?? "Host=localhost;Username=teldabex;Password=teldabex;Database=postgres";

    /// <summary>The JSON body of a response that must have succeeded.</summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// A deployment target bound to a public certificate: create binds issued certificates only, so
    /// the public one is bound on edit.
    /// </summary>
    public static async Task<Guid> CreateTargetAsync(HttpClient client, string type, string configJson, Guid publicCertId)
    {
        var id = (await Json(await client.PostAsJsonAsync("/bff/deployment-targets", new { name = $"{type}-{Guid.NewGuid():N}", type, configJson }))).GetProperty("id").GetGuid();
        await Json(await client.PutAsJsonAsync($"/bff/deployment-targets/{id}", new { publicCertId = publicCertId.ToString() }));
        return id;
    }

    /// <summary>A private certificate from the server's own CA (a root, and the server's address it needs, are set up if there is none): its id and its issued certificate's id.</summary>
    public static async Task<(Guid Id, Guid IssuedId)> PrivateCertificateAsync(HttpClient client, string cn)
    {
        var cas = await Json(await client.GetAsync("/bff/cas"));
        if (cas.GetArrayLength() == 0) (await client.PutAsJsonAsync("/bff/settings/", new { serverUrl = "127.0.0.1" })).EnsureSuccessStatusCode();
        var caId = cas.GetArrayLength() > 0 ? cas[0].GetProperty("id").GetGuid()
            : (await Json(await client.PostAsJsonAsync("/bff/cas/root", new { commonName = "Deploy Test Root" }))).GetProperty("id").GetGuid();
        var templateId = (await Json(await client.GetAsync("/api/v2/templates"))).EnumerateArray()
            .Single(t => t.GetProperty("name").GetString() == "WebServer").GetProperty("id").GetGuid();
        await Json(await client.PutAsJsonAsync($"/api/v2/templates/{templateId}", new { isActive = true }));
        var created = await Json(await client.PostAsJsonAsync("/bff/private-certs",
            new { name = cn, templateId, commonName = cn, subjectAlternativeNames = new[] { cn }, overrideCaId = caId }));
        return (created.GetProperty("id").GetGuid(), created.GetProperty("issuedCertificateId").GetGuid());
    }

    /// <summary>Deploys a target and returns its run once it succeeded, or failed where <paramref name="succeeds"/> is false.</summary>
    public static async Task<JsonElement> DeployAsync(HttpClient client, Guid targetId, bool succeeds = true, int seconds = 30)
    {
        var runId = (await Json(await client.PostAsync($"/bff/deployment-targets/{targetId}/deploy", null))).GetProperty("runId").GetGuid();
        var run = await CompletedRunAsync(client, runId, seconds);
        Assert.True(run.GetProperty("succeeded").GetBoolean() == succeeds, run.ToString());
        return run;
    }

    /// <summary>A queued deployment run once the program's job runner has completed it (or the time is up).</summary>
    public static async Task<JsonElement> CompletedRunAsync(HttpClient client, Guid runId, int seconds = 30)
    {
        for (var waited = 0; ; waited += 250)
        {
            var run = await Json(await client.GetAsync($"/bff/deployment-runs/{runId}"));
            if (run.GetProperty("completedAt").ValueKind != JsonValueKind.Null || waited >= seconds * 1000) return run;
            await Task.Delay(250);
        }
    }

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public static async Task ExecAsync(string connectionString, string sql)
    {
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    // A minimal SMTP server: answers one session and returns everything the client sent.
    public static async Task<string> ServeOneSmtpSessionAsync(TcpListener listener)
    {
        using var tcp = await listener.AcceptTcpClientAsync();
        using var stream = tcp.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        var log = new StringBuilder();
        await writer.WriteLineAsync("220 localhost ESMTP");
        while (await reader.ReadLineAsync() is { } line)
        {
            log.AppendLine(line);
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go ahead");
                while (await reader.ReadLineAsync() is { } data && data != ".") log.AppendLine(data);
                await writer.WriteLineAsync("250 queued");
            }
            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
            else await writer.WriteLineAsync(verb == "EHLO" ? "250 localhost" : "250 ok");
        }
        return log.ToString();
    }
}

/// <summary>A program a test starts (a stand-in under stubs/ by python3), once it listens on its port; disposing stops it.</summary>
sealed class StandIn : IDisposable
{
    readonly Process _process;
    public readonly int Port;

    StandIn(Process process, int port) => (_process, Port) = (process, port);

    /// <summary>The path of a file under the repository's stubs/.</summary>
    public static string PathOf(string file)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", file))) root = Path.GetDirectoryName(root)!;
        return Path.Combine(root, "stubs", file);
    }

    /// <summary>stubs/<paramref name="file"/> run by python3 with these arguments.</summary>
    public static StandIn Start(string file, int port, params string[] args) => Run("python3", [PathOf(file), .. args], port);

    public static StandIn Run(string program, IEnumerable<string> args, int port, string host = "127.0.0.1")
    {
        var start = new ProcessStartInfo(program);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(host, port); return new StandIn(process, port); }
            catch (SocketException) { Thread.Sleep(100); }
        }
        process.Kill();
        throw new TimeoutException($"{program} did not listen on {host}:{port}");
    }

    public void Dispose() => _process.Kill();
}

/// <summary>
/// Pebble (Debian package) as the ACME CA; its VA validates HTTP-01 on the given port, and DNS-01
/// through the given resolver (host:port).
/// </summary>
sealed class Pebble : IDisposable
{
    readonly Process _process;
    public readonly string DirectoryUrl;

    Pebble(Process process, int apiPort) => (_process, DirectoryUrl) = (process, $"https://127.0.0.1:{apiPort}/dir");

    public static Pebble Start(int httpPort, string? dnsServer = null)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var tls = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllText(Path.Combine(dir, "cert.pem"), tls.ExportCertificatePem());
            File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        }
        var apiPort = FreePort();
        File.WriteAllText(Path.Combine(dir, "pebble.json"), $$$"""
            {"pebble":{"listenAddress":"127.0.0.1:{{{apiPort}}}","managementListenAddress":"127.0.0.1:{{{FreePort()}}}",
             "certificate":"{{{dir}}}/cert.pem","privateKey":"{{{dir}}}/key.pem","httpPort":{{{httpPort}}},"tlsPort":{{{FreePort()}}},
             "ocspResponderURL":"","externalAccountBindingRequired":false}}
            """);
        var start = new ProcessStartInfo("pebble", $"-config {dir}/pebble.json" + (dnsServer is null ? "" : $" -dnsserver {dnsServer}")) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PEBBLE_VA_NOSLEEP"] = "1";
        start.Environment["PEBBLE_WFE_NONCEREJECT"] = "0";
        return new Pebble(Process.Start(start)!, apiPort);
    }

    // Pebble takes a moment to listen: the first call is retried while the CA is unreachable (502).
    public async Task<HttpResponseMessage> RetryAsync(Func<Task<HttpResponseMessage>> call)
    {
        for (var i = 0; ; i++)
        {
            var response = await call();
            if (response.StatusCode != HttpStatusCode.BadGateway || i == 50) return response;
            await Task.Delay(100);
        }
    }

    public void Dispose() => _process.Kill();
}
