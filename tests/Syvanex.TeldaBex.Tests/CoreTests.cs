/*
 * Exercises the core services directly, without a web host, in three tests. The first builds its
 * own service collection over a throwaway PostgreSQL database and a temporary key directory, then
 * has the CA engine issue a certificate and revoke it into a CRL. The second calls the cached
 * call-home evaluation with fixed clock values, case by case. The third formats a syslog event and
 * sends it to a loopback TCP listener, then checks the bytes that arrive. Only the first test
 * touches the database. It drops that database in a finally block, so runs leave no shared state.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Core.KeyStorage;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Syslog;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Tests;

public class CoreTests
{
    [Fact]
    public async Task Ca_issues_an_enrolled_csr_and_lists_its_revocation_in_the_crl()
    {
        var admin = PgAdmin;
        // A GUID in N format has no hyphens, so the name is a plain identifier, and the quoting in
        // the SQL below keeps its case.
        var name = "teldabex_core_" + Guid.NewGuid().ToString("N");
        var keys = Directory.CreateTempSubdirectory("teldabex-keys-");
        // The database is created before the try block, so the drop in the finally block only runs
        // once the database exists.
        await ExecAsync(admin, $"CREATE DATABASE \"{name}\"");
        try
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:PostgreSql"] = new NpgsqlConnectionStringBuilder(admin) { Database = name, Pooling = false }.ConnectionString,
            }).Build();
            var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
            services.AddTeldaBexData(config);
            // Points key storage at the temporary directory, so the CA key files are written there
            // and removed with it in the finally block.
            services.Configure<KeyStorageOptions>(o => o.KeyDirectoryPath = keys.FullName);
            services.AddSingleton<IKeyStorageProvider, DpapiFileKeyStorageProvider>();
            services.AddSingleton<ICaTrustStore, WindowsCaTrustStore>();
            services.AddScoped<ICaEngine, BouncyCastleCaEngine>();
            services.AddSingleton<ILicenseService, FreeLicenseService>();
            services.AddScoped<ILicenseUsageService, LicenseUsageService>();
            services.AddScoped<EnrollmentService>();
            // The provider and scope are disposed asynchronously at the end of the try block,
            // before the finally block drops the database.
            await using var provider = services.BuildServiceProvider();
            await using var scope = provider.CreateAsyncScope();
            var sp = scope.ServiceProvider;
            // Seeding runs first because the template fetched below by its built-in id comes from
            // the seeded data.
            await sp.GetRequiredService<DatabaseSeeder>().SeedAsync();

            var engine = sp.GetRequiredService<ICaEngine>();
            // Creates the root the engine signs with, using a P-256 key, so it must run before any
            // enrollment.
            await engine.InitialiseAsync(new CaInitRequest { CommonName = "Test Root", KeyAlgorithm = KeyAlgorithm.EcdsaP256, BaseUrl = "http://127.0.0.1" });
            var templates = sp.GetRequiredService<ITemplateRepository>();
            var template = (await templates.GetByIdAsync(BuiltInTemplates.WebServerId))!;
            // The seeded web server template is switched on and saved before the enrollment below
            // names it by id.
            template.IsActive = true;
            await templates.UpdateAsync(template);

            // The requester's key is RSA while the CA key is EC, so issuance here signs a subject
            // key of a different algorithm from its own.
            using var key = RSA.Create(2048);
            var csr = new CertificateRequest("CN=web.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var sans = new SubjectAlternativeNameBuilder();
            sans.AddDnsName("web.test");
            // The DNS name in the SAN matches the CN, so the request carries the same host name in
            // both places.
            csr.CertificateExtensions.Add(sans.Build());

            var enrollment = sp.GetRequiredService<EnrollmentService>();
            // autoIssue is true, so the outcome is expected to come back as Issued, with the
            // certificate attached, in this one call.
            var outcome = await enrollment.EnrollAsync(new EnrollmentSubmission
            {
                CsrPem = csr.CreateSigningRequestPem(),
                TemplateId = BuiltInTemplates.WebServerId,
                Protocol = EnrollmentProtocol.Manual,
                RequestedBy = "test",
            }, autoIssue: true);
            Assert.Equal(EnrollmentOutcome.OutcomeStatus.Issued, outcome.Status);
            // The PEM text is turned into ASCII bytes, and the BouncyCastle parser reads it to
            // check the subject as BouncyCastle formats it.
            var leaf = new X509CertificateParser().ReadCertificate(
                System.Text.Encoding.ASCII.GetBytes(outcome.Certificate!.Certificate.CertificatePem));
            Assert.Equal("CN=web.test", leaf.SubjectDN.ToString());

            // Revokes by the serial number stored with the outcome. The full CRL is generated
            // after this, so it must already list the revocation.
            await enrollment.RevokeAsync(outcome.Certificate.SerialNumber, RevocationReason.KeyCompromise, "test");
            var crl = new X509CrlParser().ReadCrl((await engine.GenerateFullCrlAsync()).DerEncoded);
            var entry = crl.GetRevokedCertificate(leaf.SerialNumber);
            Assert.NotNull(entry);
            // The reason code extension value is an OCTET STRING that wraps an ENUMERATED value.
            // GetOctets strips the outer layer, and FromByteArray parses the inner one.
            var reason = CrlReason.GetInstance(Asn1Object.FromByteArray(
                entry!.GetExtensionValue(X509Extensions.ReasonCode).GetOctets()));
            Assert.Equal(CrlReason.KeyCompromise, reason.IntValueExact);
        }
        finally
        {
            // WITH (FORCE) ends any sessions still open on the database so the drop succeeds.
            // Delete(true) removes the key directory recursively.
            await ExecAsync(admin, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
            keys.Delete(true);
        }
    }

    [Fact]
    public void Cached_call_home_grant_is_refused_when_revoked_or_past_tolerance()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        // Fixes the last check at 40 days ago, the install at a year ago and the tolerance at
        // zero. Only the issued flag, the status code and the days since licence expiry vary. A
        // negative day count puts the expiry in the future: -100 means it expires 100 days from
        // now.
        CallHomeVerdict Evaluate(bool issued, string status, int daysPastExpiry) => CallHome.EvaluateCached(
            cachedVerdictIsServerIssued: issued, cachedVerdictCode: status, licenseExpiresAt: now.AddDays(-daysPastExpiry),
            lastCheckUtc: now.AddDays(-40), installedAt: now.AddYears(-1), toleranceDays: 0, nowUtc: now).Verdict;

        // A cached verdict that the server did not issue counts as NotActivated, even when its
        // code says active.
        Assert.Equal(CallHomeVerdict.NotActivated, Evaluate(false, "active", 0));
        // A revoked code wins even though the licence still has 100 days to run.
        Assert.Equal(CallHomeVerdict.Revoked, Evaluate(true, "revoked", -100));
        // With zero tolerance, 29 days past expiry is still Active while 31 days is Overdue, so
        // the cut-over lies between these two counts.
        Assert.Equal(CallHomeVerdict.Active, Evaluate(true, "active", 29));
        Assert.Equal(CallHomeVerdict.Overdue, Evaluate(true, "active", 31));
        // Error codes map to verdicts too: a site mismatch is treated as a revocation.
        Assert.Equal(CallHomeVerdict.Revoked, CallHome.VerdictFromError("site_mismatch"));
    }

    [Fact]
    public async Task Syslog_event_goes_out_as_rfc5424_with_octet_counted_tcp_framing()
    {
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // below.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var settings = new SyslogSettings
        {
            Enabled = true, Host = "127.0.0.1", Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port,
            Transport = SyslogTransport.Tcp, TcpFraming = SyslogTcpFraming.OctetCounting,
        };
        // The message text ends in a non-ASCII character, so its UTF-8 byte count is larger than
        // its character count.
        var message = SyslogFormatter.Format(settings,
            new SyslogEvent(DateTimeOffset.UtcNow, SyslogSeverity.Warning, SyslogStream.Audit, "Cert.Revoked", "revoked é"), "srv", 42);
        Assert.StartsWith("<108>1 ", message);   // facility 13 (audit) × 8 + warning 4

        await using (var transport = await SyslogTransportFactory.ConnectAsync(settings, default))
        {
            // The transport is already connected, so this accept takes the connection that is
            // waiting in the listener's backlog.
            using var peer = await listener.AcceptTcpClientAsync();
            await transport.SendAsync(message, default);
            // Octet-counting framing prefixes the UTF-8 byte count and a space. Counting
            // characters instead would come out one short here, because é takes two bytes.
            var expected = System.Text.Encoding.UTF8.GetBytes($"{System.Text.Encoding.UTF8.GetByteCount(message)} {message}");
            var received = new byte[expected.Length];
            // ReadExactlyAsync waits until exactly the expected number of bytes has arrived. Bytes
            // beyond that length are not read.
            await peer.GetStream().ReadExactlyAsync(received);
            Assert.Equal(expected, received);
        }
    }
}
