/*
 * Drives one run of each CA-side hosted background job against the CaServer fixture and checks
 * what that run leaves behind: CRL files on disk, alerts in the notification store, renewed or
 * revoked certificates, and decided enrollment requests. Each test takes the job instance from the
 * registered hosted services and seeds data through the admin HTTP API or the repositories. It
 * then calls the job's single-run test hook inside a fresh DI scope and reads the outcome in
 * another fresh scope or over HTTP. The class holds its own CaServer field and implements
 * IAsyncLifetime, so every test gets a new server and database, and no job sees another test's
 * data.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Core.Templates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// One tick of each background job near the CA, as Program registers it, on a fresh database per
/// test (the CaServer fixture: signed in, one root CA).
/// </summary>
public class CaBackgroundTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes one class instance per test, so each test gets its own CaServer, which the two
    /// lifetime methods below start and dispose around that test.
    /// </summary>
    readonly CaServer _ca = new();

    public Task InitializeAsync() => _ca.InitializeAsync();
    public Task DisposeAsync() => _ca.DisposeAsync();

    /// <summary>
    /// Looks the job up as Program registered it by filtering the hosted services by type; Single
    /// throws when the type is registered zero or several times, so a lost or doubled registration
    /// fails the test.
    /// </summary>
    T Service<T>() => _ca.App.Services.GetServices<IHostedService>().OfType<T>().Single();

    /// <summary>
    /// Runs exactly one iteration of a periodic job instead of waiting for its timer; the scoped
    /// services the job resolves from the given provider live only for this tick and are disposed
    /// with the scope.
    /// </summary>
    async Task TickAsync<TOptions>(PeriodicBackgroundServiceBase<TOptions> service) where TOptions : class, IPeriodicBackgroundOptions
    {
        await using var scope = _ca.App.Services.CreateAsyncScope();
        await service.RunOnceForTestAsync(scope.ServiceProvider);
    }

    /// <summary>
    /// Runs a read or write against scoped services in a scope of its own and returns the result;
    /// callers that only write return 0 because a result type is required.
    /// </summary>
    async Task<T> In<T>(Func<IServiceProvider, Task<T>> read)
    {
        await using var scope = _ca.App.Services.CreateAsyncScope();
        return await read(scope.ServiceProvider);
    }

    /// <summary>A short-lived WebServer-like template: certificates from it are due at once.</summary>
    async Task<Guid> ShortTemplateAsync() => (await Json(await _ca.Admin.PostAsJsonAsync("/api/v2/templates", new
    {
        name = "Short", validityDays = 5, minimumKeySizeBits = 2048, extendedKeyUsageOids = new[] { "1.3.6.1.5.5.7.3.1" },
        allowedSanTypes = new[] { "DnsName" }, renewalThresholdDays = 30, validityWarningThresholdDays = 14, availableSelfService = true,
    }))).GetProperty("id").GetGuid();

    [Fact]
    public async Task CrlPublisher_writes_both_crls_of_each_active_ca()
    {
        // One tick publishes both lists for the root, the only CA in this database, as
        // {caId}-full.crl and {caId}-delta.crl in the directory the fixture configured.
        await TickAsync(Service<CrlPublisherService>());
        Assert.True(File.Exists(Path.Combine(_ca.CrlDirectory, $"{_ca.RootId}-full.crl")));
        Assert.True(File.Exists(Path.Combine(_ca.CrlDirectory, $"{_ca.RootId}-delta.crl")));
        // Full and delta lists share one number sequence, so the delta is numbered above its base.
        BigInteger Number(string kind) => DerInteger.GetInstance(X509ExtensionUtilities.FromExtensionValue(new X509CrlParser()
            .ReadCrl(File.ReadAllBytes(Path.Combine(_ca.CrlDirectory, $"{_ca.RootId}-{kind}.crl"))).GetExtensionValue(X509Extensions.CrlNumber))).Value;
        // Number parses a file with BouncyCastle, pulls the CRL Number extension and decodes its
        // DER integer, so this compares the two list numbers as big integers.
        Assert.True(Number("delta").CompareTo(Number("full")) > 0);
        // Fresh lists are not made again on the next tick.
        Task<long> CrlNumber() => In(async sp => (await sp.GetRequiredService<ICaRepository>().GetByIdAsync(_ca.RootId))!.CrlNumber);
        // The CA record's stored counter serves as the probe: a second tick that republished would
        // move it, so an unchanged value shows the job left the still-valid lists alone.
        var number = await CrlNumber();
        await TickAsync(Service<CrlPublisherService>());
        Assert.Equal(number, await CrlNumber());
    }

    [Fact]
    public async Task RenewalCheck_raises_an_expiry_alert_for_a_certificate_near_its_end()
    {
        // The Short template issues 5-day certificates against a 14-day warning threshold and a
        // 30-day renewal threshold, so anything it issues is inside both windows from the moment
        // of issue.
        var template = await ShortTemplateAsync();
        await Json(await _ca.Admin.PostAsJsonAsync("/bff/certificates/sign-csr",
            new { csrPem = CaServer.Csr("soon.test.local", "soon.test.local"), templateId = template, issuingCaId = _ca.RootId }));
        await TickAsync(Service<RenewalCheckService>());
        // Alerts are read back in a new scope; only notifications this test caused exist in the
        // fresh database.
        var alerts = await In(sp => sp.GetRequiredService<INotificationRepository>().GetAllAsync(false, 0, 50));
        Assert.Contains(alerts, n => n.EventType == AlertEventType.CertExpiryWarning);
    }

    [Fact]
    public async Task CaExpiryWarning_alerts_on_a_ca_inside_the_window()
    {
        // A one-year intermediate under the root, made so the CA expiry job has a CA close to its
        // end.
        await Json(await _ca.Admin.PostAsJsonAsync($"/bff/cas/{_ca.RootId}/intermediate",
            new { commonName = "One Year", keyAlgorithm = "EcdsaP256", validityYears = 1 }));
        await TickAsync(Service<CaExpiryWarningService>());
        var alerts = await In(sp => sp.GetRequiredService<INotificationRepository>().GetAllAsync(false, 0, 50));
        // Single demands exactly one alert naming the intermediate, so a second alert for the same
        // CA in one tick would fail.
        Assert.Single(alerts, n => n.Message.Contains("One Year"));
    }

    [Fact]
    public async Task PrivateCertRenewal_renews_an_auto_renew_certificate_that_is_due()
    {
        // autoRenew together with the Short template's 5-day validity, below its 30-day renewal
        // threshold, makes this certificate due on the first tick.
        var created = await Json(await _ca.Admin.PostAsJsonAsync("/bff/private-certs", new
        {
            name = "due", templateId = await ShortTemplateAsync(), commonName = "due.test.local",
            subjectAlternativeNames = new[] { "due.test.local" }, overrideCaId = _ca.RootId, autoRenew = true,
        }));
        await TickAsync(Service<PrivateCertRenewalService>());
        var after = await Json(await _ca.Admin.GetAsync($"/bff/private-certs/{created.GetProperty("id").GetGuid()}"));
        // Renewal shows as a changed serial number on the same private-cert id.
        Assert.NotEqual(created.GetProperty("serialNumber").GetString(), after.GetProperty("serialNumber").GetString());
    }

    [Fact]
    public async Task RevocationRuleEngine_applies_the_certificate_age_limit()
    {
        // This certificate is the one expected to fall: with MaxAgeDays set to 0 below, its age
        // already exceeds the limit.
        var (id, _) = await _ca.IssueAsync("old.test.local");
        // An agent's own mTLS certificate on a device offline past the 30-day limit is exempt.
        var (agentCert, _) = await _ca.IssueAsync("away.test.local");
        await In(async sp =>
        {
            // A heartbeat 31 days ago puts the device one day past the 30-day offline limit.
            var device = new Device { Fqdn = "away.test.local", LastHeartbeatAt = DateTime.UtcNow.AddDays(-31) };
            await sp.GetRequiredService<IDeviceRepository>().SaveAsync(device);
            var certs = sp.GetRequiredService<ICertificateRepository>();
            var cert = (await certs.GetByIdAsync(agentCert))!;
            (cert.TemplateId, cert.DeviceId) = (BuiltInTemplates.AgentMtlsId, device.Id);
            // The tuple assignment above marks the certificate as issued from the built-in agent
            // mTLS template and links it to the offline device, which is what makes it exempt.
            await certs.UpdateAsync(cert);
            return 0;
        });
        await In(async sp =>
        {
            var repo = sp.GetRequiredService<IRevocationRepository>();
            // The rule row is found by its type name and must already exist in a fresh database;
            // it is switched on, set to revoke immediately and given a zero-day age limit.
            var rule = (await repo.GetRuleByTypeAsync("CertificateAgeLimit"))!;
            rule.IsEnabled = true;
            rule.Action = RevocationAction.RevokeImmediate;
            rule.ConfigJson = """{"MaxAgeDays":0}""";
            await repo.UpdateRuleAsync(rule);
            return 0;
        });
        await TickAsync(Service<RevocationRuleEngineService>());
        var cert = await In(sp => sp.GetRequiredService<ICertificateRepository>().GetByIdAsync(id));
        Assert.Equal(CertificateStatus.Revoked, cert!.Status);
        // Revocation by this rule is recorded with reason Superseded, while the exempt agent
        // certificate stays Active.
        Assert.Equal(RevocationReason.Superseded, cert.RevocationReason);
        Assert.Equal(CertificateStatus.Active, (await In(sp => sp.GetRequiredService<ICertificateRepository>().GetByIdAsync(agentCert)))!.Status);
    }

    [Fact]
    public async Task EnrollmentApprovalRuleEngine_decides_pending_requests_by_the_first_matching_rule()
    {
        var template = await ShortTemplateAsync();
        var rules = new List<Guid>();
        // Two rules on the Short template: block at priority 1 matches only subjects ending in
        // .blocked.test, and allow at priority 10 matches any subject. For example,
        // CN=a.blocked.test matches both rules, while CN=b.test.local matches only allow.
        foreach (var (name, action, priority, pattern) in new[] { ("block", "AutoReject", 1, @"^CN=.*\.blocked\.test$"), ("allow", "AutoApprove", 10, ".*") })
            rules.Add((await Json(await _ca.Admin.PostAsJsonAsync("/api/v2/approval-rules",
                new { name, templateId = template, subjectPattern = pattern, action, priority }))).GetProperty("id").GetGuid());
        // Each enrollment goes through the portal endpoint with the CN as its only DNS SAN and is
        // left for the engine to decide.
        async Task<Guid> Submit(string cn) => (await Json(await _ca.Admin.PostAsJsonAsync("/bff/portal/enroll",
            new { templateId = template, csrPem = CaServer.Csr(cn, cn) }))).GetProperty("id").GetGuid();
        var blocked = await Submit("a.blocked.test");
        var allowed = await Submit("b.test.local");

        await TickAsync(Service<EnrollmentApprovalRuleEngineService>());
        Task<EnrollmentRequest?> Request(Guid id) => In(sp => sp.GetRequiredService<IEnrollmentRequestRepository>().GetByIdAsync(id));
        // a.blocked.test is rejected although allow also matches it, so the lower priority number
        // is tried first and the first match decides.
        Assert.Equal(EnrollmentRequestStatus.Rejected, (await Request(blocked))!.Status);
        Assert.Equal(EnrollmentRequestStatus.Approved, (await Request(allowed))!.Status);
        // rules[1] is the allow rule, and its hit count is 1, from b.test.local alone: the blocked
        // request stopped at the block rule and did not count against allow.
        Assert.Equal(1, (await Json(await _ca.Admin.GetAsync($"/api/v2/approval-rules/{rules[1]}"))).GetProperty("hitCount").GetInt32());
    }
}
