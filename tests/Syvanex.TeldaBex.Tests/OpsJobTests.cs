/*
 * Tests the licence, EULA and backup endpoints over HTTPS, each background service, and the check
 * that every hosted service is registered. All of them run against one Server fixture that adds
 * log, backup and notification settings to ServerStartTests' server. The tests reach hosted
 * services as Program registers them. TickAsync finds the single registered instance and calls its
 * private RunOnceForTestAsync through reflection with a new scope, and DbAsync runs database work
 * in its own scope and saves afterwards. AdminAsync signs in once and caches the client on the
 * fixture, so every test that needs the admin reuses that session. Loopback SMTP, HTTP and UDP
 * listeners capture what the services send.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Core.Services.Notifications;
using Syvanex.TeldaBex.Core.Services.Syslog;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Web.Licensing;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// Licence, EULA and backup jobs over HTTP through the real Program, and one tick of each
/// background service as Program registers it.
/// </summary>
public class OpsJobTests : IClassFixture<OpsJobTests.Server>
{
    /// <summary>
    /// ServerStartTests' server with the settings the ticks below need; its own notification loop
    /// is off, so the deliveries are the test's own ticks.
    /// </summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// The base server is created with the fixture and is disposed by Dispose.
        /// </summary>
        readonly ServerStartTests.Server _base = new();
        /// <summary>
        /// TickDir points here. The logs and backups folders used by the tests below are the same
        /// paths that the configuration gives the services.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("teldabex-ops-").FullName;
        public readonly WebApplicationFactory<Program> Factory;
        /// <summary>
        /// Null until the first call to AdminAsync. Because it is kept on the shared fixture, later
        /// tests reuse the signed-in session.
        /// </summary>
        public HttpClient? Admin;

        /// <summary>
        /// RetainCount 1 leaves only the newest backup. With MaxAttempts 2 and
        /// InitialBackoffSeconds 1, a failing delivery is retried once about a second later and
        /// then marked failed.
        /// </summary>
        public Server() => Factory = _base.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
            c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["TeldaBex:LogDirectory"] = Path.Combine(Dir, "logs"),
                ["TeldaBex:Backup:Passphrase"] = "Scheduled-Passphrase-1",
                ["TeldaBex:Backup:OutputDirectory"] = Path.Combine(Dir, "backups"),
                ["TeldaBex:Backup:RetainCount"] = "1",
                ["TeldaBex:Notifications:Delivery:Enabled"] = "false",
                ["TeldaBex:Notifications:Delivery:MaxAttempts"] = "2",
                ["TeldaBex:Notifications:Delivery:InitialBackoffSeconds"] = "1",
            })));

        public void Dispose() => _base.Dispose();
    }

    readonly Server _fixture;
    readonly WebApplicationFactory<Program> _server;
    string TickDir => _fixture.Dir;

    public OpsJobTests(Server server) => (_fixture, _server) = (server, server.Factory);

    async Task<HttpClient> AdminAsync()
    {
        // The fixture outlives each test instance, so the sign-in runs once for the server instead
        // of once per test.
        if (_fixture.Admin is not null) return _fixture.Admin;
        var client = _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        await ServerStartTests.Server.FirstSignInAsync(client, "Ops-Test-Passw0rd!");
        return _fixture.Admin = client;
    }

    [Fact]
    public async Task J54_ManageLicence()
    {
        var client = await AdminAsync();

        var status = await Json(await client.GetAsync("/bff/license"));
        Assert.Equal("Free", status.GetProperty("tier").GetString());
        Assert.False(status.GetProperty("scepEnabled").GetBoolean());

        // Setting the interval to 6 hours is checked twice: once in the PUT reply and once by
        // reading the settings back.
        var saved = await Json(await client.PutAsJsonAsync("/bff/license/settings",
            new { enabled = true, allowUntrustedTls = false, heartbeatIntervalHours = 6 }));
        Assert.Equal(6, saved.GetProperty("heartbeatIntervalHours").GetInt32());
        Assert.Equal(6, (await Json(await client.GetAsync("/bff/license/settings"))).GetProperty("heartbeatIntervalHours").GetInt32());

        // No licence installed: sync is refused before any call to the licence server.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/bff/license/sync", null)).StatusCode);

        // No key is valid: the install is refused, nothing is stored and the tier stays Free.
        var install = await client.PostAsJsonAsync("/bff/license", new { licenseKey = "eyJhbGciOiJSUzI1NiJ9.eyJ0aWVyIjoiUHJvIn0.c2ln" });
        Assert.False(install.IsSuccessStatusCode);
        Assert.Equal(0, (await Json(await client.GetAsync("/bff/license/history"))).GetArrayLength());
        Assert.Equal("Free", (await Json(await client.GetAsync("/bff/license"))).GetProperty("tier").GetString());

        // Removing the licence returns OK even though none is installed.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/bff/license")).StatusCode);
    }

    [Fact]
    public async Task J55_DisplayAndAcceptEula()
    {
        var client = await AdminAsync();

        var eula = await Json(await client.GetAsync("/bff/eula"));
        Assert.Equal("1.4", eula.GetProperty("version").GetString());
        Assert.StartsWith("# End-User Licence Agreement", eula.GetProperty("text").GetString());

        // Accepting 1.3 while the current version is 1.4 returns Conflict, so only the current
        // version can be accepted.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/bff/eula/accept", new { version = "1.3" })).StatusCode);
        await Json(await client.PostAsJsonAsync("/bff/eula/accept", new { version = "1.4" }));

        using var scope = _server.Services.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>().GetAsync();
        Assert.Equal("1.4", settings.EulaAcceptedVersion);
        // The acceptance is recorded under the signed-in username, admin.
        Assert.Equal("admin", settings.EulaAcceptedBy);
    }

    [Fact]
    public async Task Eula_acceptance_is_the_first_write_on_a_fresh_database()
    {
        var admin = PgAdmin;
        var name = "teldabex_eula_" + Guid.NewGuid().ToString("N");
        await ExecAsync(admin, $"CREATE DATABASE \"{name}\"");
        // This database is new and separate from the fixture's, so the seed is the only thing
        // written before the EULA acceptance.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:PostgreSql"] = new NpgsqlConnectionStringBuilder(admin) { Database = name, Pooling = false }.ConnectionString,
        }).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
        services.AddTeldaBexData(config);
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<DatabaseSeeder>().SeedAsync();
        var repo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();

        await repo.AcceptEulaAsync("1.4", "admin");

        Assert.Equal("1.4", (await repo.GetAsync()).EulaAcceptedVersion);
    }

    [Fact]
    public async Task J56_ExportEncryptedBackup()
    {
        var client = await AdminAsync();
        // A passphrase as short as "short" is refused with BadRequest before any backup is made.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/bff/backup", new { passphrase = "short" })).StatusCode);

        var response = await client.PostAsJsonAsync("/bff/backup", new { passphrase = "Backup-Passphrase-1" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.EndsWith(".teldabexb", response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));

        var encrypted = await response.Content.ReadAsByteArrayAsync();
        // A wrong passphrase must raise the cipher's own exception, so callers can tell it apart
        // from other failures.
        await Assert.ThrowsAsync<BackupArchiveCipher.InvalidPassphraseOrCorruptException>(() =>
            BackupArchiveCipher.DecryptAsync(new MemoryStream(encrypted), Stream.Null, "Wrong-Passphrase-1"));
        using var zip = new MemoryStream();
        await BackupArchiveCipher.DecryptAsync(new MemoryStream(encrypted), zip, "Backup-Passphrase-1");
        using var archive = new ZipArchive(zip);
        using var dump = archive.GetEntry("database.dump")!.Open();
        var magic = new byte[5];
        await dump.ReadExactlyAsync(magic);
        // PGDMP is the header of pg_dump's custom archive format, so the archive holds a real
        // database dump.
        Assert.Equal("PGDMP", Encoding.ASCII.GetString(magic));
        Assert.NotNull(archive.GetEntry("manifest.json"));

        // A restore whose dump pg_restore cannot read stops there, before any key is touched.
        var damaged = Path.GetTempFileName();
        using (var zipOut = new MemoryStream())
        {
            // leaveOpen keeps zipOut usable after the archive is disposed. Disposing it writes the
            // zip's central directory, and that must happen before the stream is rewound and
            // encrypted.
            using (var parts = new ZipArchive(zipOut, ZipArchiveMode.Create, leaveOpen: true))
            {
                using (var manifest = parts.CreateEntry("manifest.json").Open())
                    await archive.GetEntry("manifest.json")!.Open().CopyToAsync(manifest);
                await using (var garbage = parts.CreateEntry("database.dump").Open())
                    await garbage.WriteAsync(Encoding.ASCII.GetBytes("not a dump"));
            }
            zipOut.Position = 0;
            await using var file = File.Create(damaged);
            // The damaged zip is encrypted with the correct passphrase, so decryption succeeds and
            // the failure comes from the unreadable dump.
            await BackupArchiveCipher.EncryptAsync(zipOut, file, "Backup-Passphrase-1");
        }
        using (var scope = _server.Services.CreateScope())
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                scope.ServiceProvider.GetRequiredService<IBackupService>().RestoreFromFileAsync(damaged, "Backup-Passphrase-1"));

        // The newest PostgreSQL client tools are chosen, by version number.
        Assert.Equal("/usr/lib/postgresql/16/bin/pg_dump",
            PgToolPathSelector.SelectPreferred(["/usr/lib/postgresql/9.6/bin/pg_dump", "/usr/lib/postgresql/16/bin/pg_dump"]));
    }

    [Fact]
    public void Program_registers_every_hosted_service_the_code_has()
    {
        // Registered services are compared by concrete type, so a hosted service added only under
        // a base or interface type would still count as missing.
        var registered = _server.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToHashSet();
        var all = new[] { typeof(SyslogForwarder).Assembly, typeof(Program).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(IHostedService).IsAssignableFrom(t) && !t.IsAbstract);

        // On failure the test lists the names of the unregistered types, not a plain true or
        // false.
        Assert.Empty(all.Where(t => !registered.Contains(t)).Select(t => t.Name));
    }

    // ── Background services: one tick each, as Program registers them ──

    async Task TickAsync<T>() where T : class, IHostedService
    {
        // Single makes the test fail if the service is registered more than once or not at all.
        var service = _server.Services.GetServices<IHostedService>().OfType<T>().Single();
        await using var scope = _server.Services.CreateAsyncScope();
        // The lookup requires this exact private signature, taking an IServiceProvider and a
        // CancellationToken. A new async scope stands in for the per-tick scope the service would
        // create for itself.
        var run = typeof(T).GetMethod("RunOnceForTestAsync", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(IServiceProvider), typeof(CancellationToken)]);
        await (Task)run!.Invoke(service, [scope.ServiceProvider, CancellationToken.None])!;
    }

    async Task<TResult> DbAsync<TResult>(Func<TeldaBexDbContext, Task<TResult>> work)
    {
        await using var scope = _server.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<TeldaBexDbContext>();
        // SaveChangesAsync runs after work, so entities added in work are saved. For read-only
        // queries it has nothing to write.
        var result = await work(db);
        await db.SaveChangesAsync();
        return result;
    }

    [Fact]
    public async Task LogCleanupService_deletes_log_files_past_retention()
    {
        var service = _server.Services.GetServices<IHostedService>().OfType<LogCleanupService>().Single();
        var dir = Path.Combine(TickDir, "logs");
        Directory.CreateDirectory(dir);
        var old = Path.Combine(dir, "old.log");
        var fresh = Path.Combine(dir, "fresh.log");
        File.WriteAllText(old, "x");
        File.WriteAllText(fresh, "x");
        // At 400 days old, old.log falls past the retention period, while fresh.log, written just
        // now, stays inside it.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-400));

        var run = typeof(LogCleanupService).GetMethod("RunCleanupAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        await (Task)run.Invoke(service, [CancellationToken.None])!;

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public async Task ScheduledBackupService_writes_an_encrypted_backup_and_keeps_the_newest()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TickDir, "backups")).FullName;
        // The file name carries a year-2000 timestamp, so it sorts as the oldest backup.
        File.WriteAllText(Path.Combine(dir, "teldabex-backup-20000101-000000.teldabexb"), "old");

        await TickAsync<ScheduledBackupService>();

        // With RetainCount 1, the tick's new backup must be the only file left. Checking that its
        // content is not "old" shows the old file was the one pruned.
        var kept = Assert.Single(Directory.GetFiles(dir, "teldabex-backup-*.teldabexb"));
        Assert.NotEqual("old", File.ReadAllText(kept));
    }

    [Fact]
    public async Task LicenseCallHome_LicenseExpiryWarning_ScepReaper_and_UserLifecycle_ticks()
    {
        var providerId = Guid.NewGuid();
        // The user last logged in 60 days ago, which is past the provider's 30-day limit, so the
        // lifecycle tick must disable the account.
        var idle = new AdminUser { Username = "sso-idle", PasswordHash = "-", AuthSource = "Sso", SsoProviderId = providerId, LastLoginAt = DateTime.UtcNow.AddDays(-60) };
        await DbAsync(db =>
        {
            db.SsoProviders.Add(new SsoProvider { Id = providerId, Slug = "idp", DisplayName = "IdP", LifecycleEnabled = true, InactiveDaysBeforeDisable = 30 });
            db.AdminUsers.Add(idle);
            return Task.FromResult(0);
        });

        // Free tier: no licence to check online, no expiry to warn of; no SCEP-provisioned objects to reap.
        var sync = await _server.Services.GetServices<IHostedService>().OfType<LicenseCallHomeService>().Single().SyncNowAsync(default);
        // On the Free tier, sync has no licence to check, so its outcome is NotAttempted.
        Assert.Equal(LicenseSyncOutcome.NotAttempted, sync.Outcome);
        await TickAsync<LicenseExpiryWarningService>();
        await TickAsync<ScepProvisionedObjectReaperService>();
        await TickAsync<UserLifecycleService>();

        // On the Free tier there is no licence expiry, so no expiry-warning notification may be
        // written.
        Assert.Equal(0, await DbAsync(db => db.Notifications.CountAsync(n => n.EventType == AlertEventType.LicenseExpiryWarning)));
        var user = await DbAsync(db => db.AdminUsers.AsNoTracking().SingleAsync(u => u.Id == idle.Id));
        Assert.False(user.IsActive);
        Assert.NotNull(user.DisabledAt);
    }

    [Fact]
    public async Task NotificationDelivery_sends_email_and_webhook_and_retries_a_failing_webhook_then_fails_it()
    {
        // Port 0 lets the operating system pick a free port. The mail settings below read that
        // port back from LocalEndpoint.
        using var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var mails = ServeOneSmtpSessionAsync(smtp);
        using var hook = new HttpListener();
        var hookPort = FreePort();
        hook.Prefixes.Add($"http://127.0.0.1:{hookPort}/");
        hook.Start();
        var hookBody = HookOneAsync(hook);
        // Nothing listens on deadPort, so deliveries to the dead destination fail.
        var deadPort = FreePort();

        await using (var scope = _server.Services.CreateAsyncScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
            await settings.SaveMailSettingsAsync(new MailSettings
            {
                Provider = MailProvider.Smtp, SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port, SmtpUseTls = false,
                FromAddress = "teldabex@example.test", ToAddresses = ["ops@example.test"],
            }, "test");
            await settings.SaveWebhookSettingsAsync(new WebhookSettings
            {
                Destinations = [new() { Name = "ok", Url = $"http://127.0.0.1:{hookPort}/hook" }, new() { Name = "dead", Url = $"http://127.0.0.1:{deadPort}/hook" }],
            }, "test");
        }
        // The seeded certificate-expiry row mails; the operator switches its webhook on.
        var client = await AdminAsync();
        var row = (await Json(await client.GetAsync("/bff/settings/alerts"))).EnumerateArray().First(r => r.GetProperty("eventType").GetString() == "CertExpiryWarning");
        // Only the webhook flag is sent for the row. Without it, the notification would go only by
        // mail.
        await Json(await client.PutAsJsonAsync("/bff/settings/alerts", new { rows = new[] { new { id = row.GetProperty("id").GetGuid(), sendWebhook = true } } }));
        await DbAsync(db =>
        {
            db.Notifications.Add(new Notification { EventType = AlertEventType.CertExpiryWarning, Severity = AlertSeverity.Warning, Title = "Certificate expiring", Message = "www.example.test expires soon" });
            return Task.FromResult(0);
        });

        // The first tick sends the mail and the ok webhook and tries the dead hook once.
        await TickAsync<NotificationDeliveryService>();
        Assert.Contains("Certificate expiring", await mails.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("www.example.test expires soon", await hookBody.WaitAsync(TimeSpan.FromSeconds(10)));
        var dead = await DbAsync(db => db.NotificationDeliveries.AsNoTracking().SingleAsync(d => d.Recipient.Contains(deadPort.ToString())));
        // After one failed attempt out of MaxAttempts 2, the delivery is still Pending and
        // scheduled about a second later.
        Assert.Equal((NotificationDeliveryStatus.Pending, 1), (dead.Status, dead.Attempts));
        Assert.True(dead.NextAttemptAt > dead.LastAttemptAt);

        // Waiting 1.1 seconds passes the one-second backoff, so the second tick retries the dead
        // hook. That second failure reaches the limit of two attempts and marks it Failed.
        await Task.Delay(1100);
        await TickAsync<NotificationDeliveryService>();
        var deliveries = await DbAsync(db => db.NotificationDeliveries.AsNoTracking().ToListAsync());
        // The two sent deliveries are the mail and the ok webhook. Both were delivered on the
        // first tick and are not sent again.
        Assert.Equal(2, deliveries.Count(d => d.Status == NotificationDeliveryStatus.Sent));
        Assert.Equal((NotificationDeliveryStatus.Failed, 2), deliveries.Where(d => d.Id == dead.Id).Select(d => (d.Status, d.Attempts)).Single());
    }

    [Fact]
    public async Task SyslogForwarder_sends_an_audit_event_to_the_collector()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using (var scope = _server.Services.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>().SaveSyslogSettingsAsync(new SyslogSettings
            {
                Enabled = true, Host = "127.0.0.1", Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port, Transport = SyslogTransport.Udp, ForwardAuditLog = true,
            }, "test");
            // The forwarder is a singleton and reads its settings on reload, so ReloadAsync must
            // run before the audit entry is added.
            await _server.Services.GetRequiredService<SyslogForwarder>().ReloadAsync();
            await scope.ServiceProvider.GetRequiredService<IAuditRepository>().AddAsync(
                new AuditLogEntry { EventType = "Ops.SyslogProbe", Description = "syslog probe" });
        }

        // The audit write should forward one UDP datagram. WaitAsync limits the wait to ten
        // seconds.
        var datagram = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("Ops.SyslogProbe", Encoding.UTF8.GetString(datagram.Buffer));
    }

    /// <summary>
    /// Serves a single request with a 200 reply and returns its body. That is enough for the ok
    /// destination, which is sent only once.
    /// </summary>
    static async Task<string> HookOneAsync(HttpListener listener)
    {
        var context = await listener.GetContextAsync();
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = 200;
        context.Response.Close();
        return body;
    }
}
