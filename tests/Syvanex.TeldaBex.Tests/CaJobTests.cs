/*
 * Runs admin-facing CA workflows end to end against the real application. CaServer boots Program
 * on a fresh database, signs in, sets the server FQDN, creates one EC root CA and activates two
 * built-in templates; it then offers helpers that build CSRs, issue WebServer certificates and
 * fetch the published full CRL. CaJobTests shares one CaServer across all its tests, so
 * certificates, alerts and rules from one test stay visible to the others, and each test works
 * with its own subjects and ids. Several tests check results the way a relying party would,
 * parsing CRLs and OCSP responses with BouncyCastle and verifying their signatures against the
 * root certificate. CaLicenceCapTests takes a CaServer of its own, so its count of issued
 * certificates starts from zero.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.X509;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The real Program on a fresh database, signed in as the built-in admin, with the server FQDN set
/// and one root CA (EC P-256) made through POST /bff/cas/root. CRLs go to a temporary directory.
/// </summary>
public sealed class CaServer : IAsyncLifetime
{
    /// <summary>
    /// Created when the fixture is constructed, before the app starts, so its path can be passed in
    /// as the CRL publisher's output directory and later checked for written files.
    /// </summary>
    public readonly string CrlDirectory = Directory.CreateTempSubdirectory("teldabex-crl-").FullName;
    public WebApplicationFactory<Program> App = null!;
    public HttpClient Admin = null!;
    /// <summary>
    /// Set once by InitializeAsync from the root creation response; most tests issue from this CA
    /// and fetch its CRL and OCSP by this id.
    /// </summary>
    public Guid RootId;

    public async Task InitializeAsync()
    {
        // UseSetting lays the CRL output directory over the shared server setup without changing
        // anything else.
        App = new ServerStartTests.Server().WithWebHostBuilder(b =>
            b.UseSetting("TeldaBex:Background:CrlPublisher:OutputDirectory", CrlDirectory));
        // WebApplicationFactory clients keep cookies, so the sign-in below carries over to every
        // later call made through Admin; anonymous checks use separate clients made from App.
        Admin = App.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        await ServerStartTests.Server.FirstSignInAsync(Admin, "Ca-Test-Passw0rd!");
        await using (var scope = App.Services.CreateAsyncScope())
        {
            // The server FQDN is written straight to the settings repository before the root CA is
            // created over HTTP.
            var settings = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
            var system = await settings.GetAsync();
            system.ServerUrl = "pki.test.local";
            await settings.SaveAsync(system);
        }
        RootId = (await Json(await Admin.PostAsJsonAsync("/bff/cas/root", new { commonName = "Test Root", keyAlgorithm = "EcdsaP256" })))
            .GetProperty("id").GetGuid();
        // Built-in templates start inactive; the operator turns on the ones in use.
        await Json(await Admin.PutAsJsonAsync($"/api/v2/templates/{await TemplateId("WebServer")}", new { isActive = true }));
        // CodeSigning is also opened for self-service, which the portal enrollments in J18 rely
        // on.
        await Json(await Admin.PutAsJsonAsync($"/api/v2/templates/{await TemplateId("CodeSigning")}", new { isActive = true, availableSelfService = true }));
    }

    public async Task DisposeAsync()
    {
        // Read before App is disposed, since the service provider cannot be used once the factory
        // is gone.
        var database = App.Services.GetRequiredService<IConfiguration>().GetConnectionString("PostgreSql");
        await App.DisposeAsync();
        // Idle pooled connections would hold server slots the other tests need.
        NpgsqlConnection.ClearPool(new NpgsqlConnection(database));
    }

    /// <summary>
    /// Lists every template and picks the one with this name; Single throws unless exactly one
    /// template has it.
    /// </summary>
    public async Task<JsonElement> TemplateJson(string name) =>
        (await Json(await Admin.GetAsync("/api/v2/templates"))).EnumerateArray().Single(t => t.GetProperty("name").GetString() == name);

    public async Task<Guid> TemplateId(string name) => (await TemplateJson(name)).GetProperty("id").GetGuid();

    /// <summary>
    /// Builds a PEM CSR for CN=cn with a fresh 2048-bit RSA key signed with SHA-256 and PKCS#1
    /// padding; the key is discarded once the PEM exists. With no DNS names no SAN extension is
    /// added, so Csr("Signer One") carries a subject only.
    /// </summary>
    public static string Csr(string cn, params string[] dnsNames)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (dnsNames.Length > 0)
        {
            var san = new SubjectAlternativeNameBuilder();
            foreach (var name in dnsNames) san.AddDnsName(name);
            request.CertificateExtensions.Add(san.Build());
        }
        return request.CreateSigningRequestPem();
    }

    /// <summary>Issues a WebServer certificate from a CSR through sign-csr; returns its inventory id.</summary>
    public async Task<(Guid Id, string Serial)> IssueAsync(string cn)
    {
        var issued = await Json(await Admin.PostAsJsonAsync("/bff/certificates/sign-csr",
            new { csrPem = Csr(cn, cn), templateId = await TemplateId("WebServer"), issuingCaId = RootId }));
        // The inventory id is found by matching the returned serial in the certificate list; this
        // relies on the certificate being among the first 100 entries, or Single throws.
        var serial = issued.GetProperty("serialNumber").GetString()!;
        var list = await Json(await Admin.GetAsync("/bff/certificates?pageSize=100"));
        var item = list.GetProperty("items").EnumerateArray().Single(c => c.GetProperty("serialNumber").GetString() == serial);
        return (item.GetProperty("id").GetGuid(), serial);
    }

    /// <summary>Publishes now and reads the CA's full CRL the way a relying party fetches it.</summary>
    public async Task<X509Crl> FullCrlAsync()
    {
        // Publishing first makes the fetched list reflect revocations and holds made just before
        // the call.
        await Json(await Admin.PostAsync("/bff/settings/crl/publish-now", null));
        // A client without the admin sign-in fetches the list, as a relying party would.
        var bytes = await App.CreateClient().GetByteArrayAsync($"/crl/{RootId}/full.crl");
        return new X509CrlParser().ReadCrl(bytes);
    }
}

/// <summary>
/// One CaServer, and so one database and one root CA, is built once by xUnit and handed to every
/// test instance of this class.
/// </summary>
public class CaJobTests : IClassFixture<CaServer>
{
    readonly CaServer _ca;
    HttpClient Admin => _ca.Admin;

    public CaJobTests(CaServer ca) => _ca = ca;

    [Fact]
    public async Task J11_ManageCaHierarchy()
    {
        var root = X509Certificate2.CreateFromPem(await Admin.GetStringAsync($"/bff/cas/{_ca.RootId}/pem"));
        // The PEM and the DER download must hold the same certificate bytes.
        Assert.Equal(root.RawData, await Admin.GetByteArrayAsync($"/bff/cas/{_ca.RootId}/cer"));
        Assert.Contains((await Json(await Admin.GetAsync("/bff/cas"))).EnumerateArray(), c => c.GetProperty("id").GetGuid() == _ca.RootId);
        // The id-less /bff/ca/cer also serves the root, as the CA that is default at this point.
        Assert.Equal(root.RawData, await Admin.GetByteArrayAsync("/bff/ca/cer"));
        // A CA already exists, so initialising again is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsJsonAsync("/bff/ca/initialise", new { commonName = "Again" })).StatusCode);
        // The free tier allows one root and one intermediate.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await Admin.PostAsJsonAsync("/bff/cas/root", new { commonName = "Second Root" })).StatusCode);
        // The one intermediate the free tier allows; its certificate must name the root's subject
        // as issuer.
        var sub = (await Json(await Admin.PostAsJsonAsync($"/bff/cas/{_ca.RootId}/intermediate",
            new { commonName = "Test Issuing", keyAlgorithm = "EcdsaP256" }))).GetProperty("id").GetGuid();
        var subCert = X509Certificate2.CreateFromPem(await Admin.GetStringAsync($"/bff/cas/{sub}/pem"));
        Assert.Equal(root.Subject, subCert.Issuer);
        // The id-less delete runs the same dependency checks: the active root still has a subordinate.
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.DeleteAsync("/bff/ca")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired,
            (await Admin.PostAsJsonAsync($"/bff/cas/{_ca.RootId}/intermediate", new { commonName = "Third" })).StatusCode);

        // Base URL and default CA are changed on the intermediate, and the default goes back to
        // the root before the intermediate is deleted.
        await Json(await Admin.PutAsJsonAsync($"/bff/cas/{sub}/base-url", new { baseUrl = "http://pki2.test.local" }));
        await Json(await Admin.PostAsync($"/bff/cas/{sub}/set-default", null));
        await Json(await Admin.PostAsync($"/bff/cas/{_ca.RootId}/set-default", null));
        Assert.True((await Admin.DeleteAsync($"/bff/cas/{sub}")).IsSuccessStatusCode);
        // After deletion the intermediate may still be listed, but not as active.
        Assert.DoesNotContain((await Json(await Admin.GetAsync("/bff/cas"))).EnumerateArray(),
            c => c.GetProperty("id").GetGuid() == sub && c.GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task J12_AgentIdentityCaAndScepRaRotation()
    {
        // The generation count before rotation is kept to check how many generations retirement
        // removes.
        var before = await Json(await Admin.GetAsync("/bff/agent-ca/status"));
        var rotated = (await Json(await Admin.PostAsJsonAsync("/bff/agent-ca/rotate", new { validityYears = 2 })))
            .GetProperty("newGenerationId").GetGuid();
        var generations = (await Json(await Admin.GetAsync("/bff/agent-ca/status"))).GetProperty("generations").EnumerateArray().ToList();
        Assert.True(generations.Single(g => g.GetProperty("id").GetGuid() == rotated).GetProperty("isIssuing").GetBoolean());
        // After rotation exactly one generation issues, and it is the new one.
        Assert.Single(generations, g => g.GetProperty("isIssuing").GetBoolean());
        // Every generation from before the rotation is superseded by the new one, so all of them
        // are retired. For example, one generation before and two after rotation gives a retired
        // count of 1.
        Assert.Equal(before.GetProperty("generations").GetArrayLength(),
            (await Json(await Admin.PostAsync("/bff/agent-ca/retire-superseded", null))).GetProperty("retired").GetInt32());

        // Returns the CA's stored SCEP RA certificate PEM, read in a scope of its own; the
        // comparisons below are made on that PEM text.
        string? RaThumbprint() { using var scope = _ca.App.Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ICaRepository>().GetByIdAsync(_ca.RootId).Result!.ScepRaCertPem; }
        var ra = RaThumbprint();
        await Json(await Admin.PostAsync($"/bff/cas/{_ca.RootId}/rotate-scep-ra", null));
        Assert.NotEqual(ra, RaThumbprint());
        // id-kp-cmcRA (RFC 6402).
        using var raCert = X509Certificate2.CreateFromPem(RaThumbprint());
        // The new RA certificate must carry exactly one extended key usage, and that must be this
        // OID.
        Assert.Equal(["1.3.6.1.5.5.7.3.28"], raCert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value));
    }

    [Fact]
    public async Task J13_CrlSettingsAndPublishNow()
    {
        // Valid settings are stored and read back, while the next call, with a zero full-CRL
        // validity, is rejected with 400.
        await Json(await Admin.PutAsJsonAsync("/bff/settings/crl",
            new { fullCrlValidityHours = 48, deltaCrlValidityHours = 12, regenAfterFraction = 0.5, checkIntervalSeconds = 600 }));
        Assert.Equal(48, (await Json(await Admin.GetAsync("/bff/settings/crl"))).GetProperty("fullCrlValidityHours").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PutAsJsonAsync("/bff/settings/crl",
            new { fullCrlValidityHours = 0, deltaCrlValidityHours = 12, regenAfterFraction = 0.5, checkIntervalSeconds = 600 })).StatusCode);

        // Publishing also writes the delta file to the fixture's directory, next to the full list
        // served over HTTP.
        var crl = await _ca.FullCrlAsync();
        Assert.True(File.Exists(Path.Combine(_ca.CrlDirectory, $"{_ca.RootId}-delta.crl")));
        var root = new X509CertificateParser().ReadCertificate(await Admin.GetByteArrayAsync($"/bff/cas/{_ca.RootId}/cer"));
        // Verify throws unless the list was signed with the root's key.
        crl.Verify(root.GetPublicKey());
        // ThisUpdate to NextUpdate spans exactly the 48 hours stored above.
        Assert.Equal(TimeSpan.FromHours(48), crl.NextUpdate!.Value - crl.ThisUpdate);
    }

    [Fact]
    public async Task J14_ManageTemplates()
    {
        var created = await Json(await Admin.PostAsJsonAsync("/api/v2/templates", new
        {
            name = "Intranet", validityDays = 90, minimumKeySizeBits = 2048, extendedKeyUsageOids = new[] { "1.3.6.1.5.5.7.3.1" },
            allowedSanTypes = new[] { "DnsName" }, renewalThresholdDays = 30, validityWarningThresholdDays = 14,
        }));
        var id = created.GetProperty("id").GetGuid();
        // A second template with the same name is refused with 409, whatever its other fields
        // hold.
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsJsonAsync("/api/v2/templates", new { name = "Intranet", extendedKeyUsageOids = Array.Empty<string>(), allowedSanTypes = Array.Empty<string>() })).StatusCode);
        // A PUT carrying only validityDays changes just that field, which the read-back shows as
        // 30.
        await Json(await Admin.PutAsJsonAsync($"/api/v2/templates/{id}", new { validityDays = 30 }));
        Assert.Equal(30, (await _ca.TemplateJson("Intranet")).GetProperty("validityDays").GetInt32());
        Assert.True((await Admin.DeleteAsync($"/api/v2/templates/{id}")).IsSuccessStatusCode);
        // Built-in templates such as WebServer cannot be deleted.
        Assert.False((await Admin.DeleteAsync($"/api/v2/templates/{await _ca.TemplateId("WebServer")}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task J15_ManageAutoApprovalRules()
    {
        var codeSigning = await _ca.TemplateId("UserAuth");
        // Both rules share template, pattern and action; only the name differs.
        object Rule(string name) => new { name, templateId = codeSigning, subjectPattern = @".*\.rules\.test", action = "AutoApprove" };
        var first = (await Json(await Admin.PostAsJsonAsync("/api/v2/approval-rules", Rule("one")))).GetProperty("id").GetGuid();
        var second = (await Json(await Admin.PostAsJsonAsync("/api/v2/approval-rules", Rule("two")))).GetProperty("id").GetGuid();
        // Free tier: two rules.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await Admin.PostAsJsonAsync("/api/v2/approval-rules", Rule("three"))).StatusCode);
        // isEnabled is turned off by a partial update and read back through the v2 route, while
        // deletion goes through the /bff route and answers 204.
        await Json(await Admin.PutAsJsonAsync($"/api/v2/approval-rules/{first}", new { isEnabled = false }));
        Assert.False((await Json(await Admin.GetAsync($"/api/v2/approval-rules/{first}"))).GetProperty("isEnabled").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/bff/approval-rules/{first}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/bff/approval-rules/{second}")).StatusCode);
    }

    [Fact]
    public async Task J16_PrivateCertificateInventory()
    {
        // The inventory detail, PEM and DER views must agree on one certificate.
        var (id, serial) = await _ca.IssueAsync("inventory.test.local");
        Assert.Equal(serial, (await Json(await Admin.GetAsync($"/bff/certificates/{id}"))).GetProperty("serialNumber").GetString());
        var leaf = X509Certificate2.CreateFromPem(await Admin.GetStringAsync($"/bff/certificates/{id}/pem"));
        Assert.Equal(leaf.RawData, await Admin.GetByteArrayAsync($"/bff/certificates/{id}/cer"));

        // Suspend and unsuspend move the status between Suspended and Active, and revocation then
        // ends it at Revoked.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsJsonAsync($"/bff/certificates/{id}/suspend", new { suspend = true })).StatusCode);
        Assert.Equal("Suspended", await Status(id));
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsync($"/bff/certificates/{id}/unsuspend", null)).StatusCode);
        Assert.Equal("Active", await Status(id));
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsJsonAsync($"/bff/certificates/{id}/revoke", new { reason = "Superseded" })).StatusCode);
        Assert.Equal("Revoked", await Status(id));
    }

    /// <summary>
    /// Reads the status string from the inventory detail.
    /// </summary>
    async Task<string?> Status(Guid id) => (await Json(await Admin.GetAsync($"/bff/certificates/{id}"))).GetProperty("status").GetString();

    [Fact]
    public async Task J17_IssuePrivateCertificateFromCsr()
    {
        var issued = await Json(await Admin.PostAsJsonAsync("/bff/certificates/sign-csr",
            new { csrPem = CaServer.Csr("web.test.local", "web.test.local"), templateId = await _ca.TemplateId("WebServer"), issuingCaId = _ca.RootId }));
        // Subject and issuer come back in X.500 string form, and the CSR's DNS SAN is copied into
        // the certificate.
        var leaf = X509Certificate2.CreateFromPem(issued.GetProperty("certificatePem").GetString());
        Assert.Equal("CN=web.test.local", leaf.Subject);
        Assert.Equal("CN=Test Root", leaf.Issuer);
        Assert.Contains("web.test.local", leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames());
    }

    [Fact]
    public async Task J18_ReviewPendingRequests()
    {
        // CodeSigning was activated for self-service by the fixture, and each enrollment against
        // it must come back needing approval.
        var codeSigning = await _ca.TemplateId("CodeSigning");
        async Task<Guid> Submit(string cn)
        {
            var submitted = await Json(await Admin.PostAsJsonAsync("/bff/portal/enroll", new { csrPem = CaServer.Csr(cn), templateId = codeSigning }));
            Assert.True(submitted.GetProperty("requiresApproval").GetBoolean());
            return submitted.GetProperty("id").GetGuid();
        }
        var approve = await Submit("Signer One");
        var reject = await Submit("Signer Two");
        var pending = (await Json(await Admin.GetAsync("/bff/enrollments/pending"))).GetProperty("items").EnumerateArray().Select(e => e.GetProperty("id").GetGuid());
        // Superset holds when the pending list contains both new requests, whatever else is
        // pending.
        Assert.Superset(new HashSet<Guid> { approve, reject }, pending.ToHashSet());

        // Approval issues at once; approving the same request a second time gets 409.
        Assert.Equal("Issued", (await Json(await Admin.PostAsJsonAsync($"/bff/enrollments/{approve}/approve", new { }))).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await Admin.PostAsJsonAsync($"/bff/enrollments/{approve}/approve", new { })).StatusCode);
        // Rejection needs a comment: an empty body gets 400, while one with a comment gets 204.
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin.PostAsJsonAsync($"/bff/enrollments/{reject}/reject", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PostAsJsonAsync($"/bff/enrollments/{reject}/reject", new { comment = "not ours" })).StatusCode);
        // The pending list must be empty afterwards, which also needs every other test in this
        // class to leave no request pending.
        Assert.Empty((await Json(await Admin.GetAsync("/bff/enrollments/pending"))).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task J19_ManagedPrivateCertificates()
    {
        // Created without autoRenew, so the renewal below is manual.
        var created = await Json(await Admin.PostAsJsonAsync("/bff/private-certs", new
        {
            name = "svc", templateId = await _ca.TemplateId("WebServer"), commonName = "svc.test.local",
            subjectAlternativeNames = new[] { "svc.test.local" }, overrideCaId = _ca.RootId,
        }));
        var id = created.GetProperty("id").GetGuid();
        Assert.Contains((await Json(await Admin.GetAsync("/bff/private-certs"))).EnumerateArray(), c => c.GetProperty("id").GetGuid() == id);
        // A manual renew issues a new certificate, which shows as a new serial.
        var renewed = await Json(await Admin.PostAsync($"/bff/private-certs/{id}/renew", null));
        Assert.NotEqual(created.GetProperty("serialNumber").GetString(), renewed.GetProperty("serialNumber").GetString());
        // After the delete the record is gone, and a GET returns 404.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/bff/private-certs/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/bff/private-certs/{id}")).StatusCode);
    }

    [Fact]
    public async Task J20_DashboardAndAlertInbox()
    {
        // The alert is stored straight through the repository, not produced by a job.
        var alert = new Notification { Title = "CA expiring", Message = "Test Root expires soon", Severity = AlertSeverity.Warning };
        using (var scope = _ca.App.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<INotificationRepository>().SaveAsync(alert);
        var dashboard = await Json(await Admin.GetAsync("/bff/dashboard"));
        // The dashboard only has to return a non-empty JSON object.
        Assert.True(dashboard.EnumerateObject().Any());
        Assert.Contains((await Json(await Admin.GetAsync("/bff/alerts?unreadOnly=true"))).GetProperty("items").EnumerateArray(),
            n => n.GetProperty("id").GetGuid() == alert.Id);
        // Marking the alert read takes it out of the unread filter.
        await Admin.PostAsync($"/bff/alerts/{alert.Id}/read", null);
        Assert.DoesNotContain((await Json(await Admin.GetAsync("/bff/alerts?unreadOnly=true"))).GetProperty("items").EnumerateArray(),
            n => n.GetProperty("id").GetGuid() == alert.Id);
    }

    [Fact]
    public async Task J21_AuditLogViewer()
    {
        // Filtering by event type must give exactly one Ca.Initialised entry, whose actor is
        // admin.
        var audit = await Json(await Admin.GetAsync("/bff/audit?eventType=Ca.Initialised"));
        var entry = Assert.Single(audit.GetProperty("items").EnumerateArray());
        Assert.Equal("admin", entry.GetProperty("actorName").GetString());
        // A fresh client with no sign-in gets 401 from the audit endpoint.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _ca.App.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") }).GetAsync("/bff/audit")).StatusCode);
    }

    // ── Rules beneath the jobs ────────────────────────────────────────────────

    [Fact]
    public async Task Revocation_reasons_and_hold_reach_the_crl_and_ocsp_and_unsuspend_removes_from_crl()
    {
        // Two certificates: one is revoked for key compromise and one is put on hold.
        var (revoked, revokedSerial) = await _ca.IssueAsync("compromised.test.local");
        var (held, heldSerial) = await _ca.IssueAsync("held.test.local");
        await Admin.PostAsJsonAsync($"/bff/certificates/{revoked}/revoke", new { reason = "KeyCompromise" });
        await Admin.PostAsJsonAsync($"/bff/certificates/{held}/suspend", new { suspend = true });

        // Both appear on the full CRL with their reason codes, and OCSP reports the same reasons,
        // asked once by POST and once by GET.
        var crl = await _ca.FullCrlAsync();
        Assert.Equal(CrlReason.KeyCompromise, Reason(crl, revokedSerial));
        Assert.Equal(CrlReason.CertificateHold, Reason(crl, heldSerial));
        Assert.Equal(CrlReason.KeyCompromise, (await Ocsp(revokedSerial, post: true) as RevokedStatus)?.RevocationReason);
        Assert.Equal(CrlReason.CertificateHold, (await Ocsp(heldSerial) as RevokedStatus)?.RevocationReason);

        // Lifting the hold drops the serial from the full CRL, while the delta lists it with
        // RemoveFromCrl; OCSP then returns null, which BouncyCastle uses for a good status.
        await Admin.PostAsync($"/bff/certificates/{held}/unsuspend", null);
        crl = await _ca.FullCrlAsync();
        Assert.Null(Reason(crl, heldSerial));
        Assert.Equal(CrlReason.KeyCompromise, Reason(crl, revokedSerial));
        // The delta is fetched right after the publish that FullCrlAsync triggered.
        var delta = new X509CrlParser().ReadCrl(await _ca.App.CreateClient().GetByteArrayAsync($"/crl/{_ca.RootId}/delta.crl"));
        Assert.Equal(CrlReason.RemoveFromCrl, Reason(delta, heldSerial));
        Assert.Null(await Ocsp(heldSerial));

        // Held, lifted and revoked within one CRL period: the delta lists it once.
        var (again, againSerial) = await _ca.IssueAsync("held-again.test.local");
        // This serial is held and published, then unsuspended and revoked before the next publish.
        await Admin.PostAsJsonAsync($"/bff/certificates/{again}/suspend", new { suspend = true });
        await _ca.FullCrlAsync();
        await Admin.PostAsync($"/bff/certificates/{again}/unsuspend", null);
        await Admin.PostAsJsonAsync($"/bff/certificates/{again}/revoke", new { reason = "KeyCompromise" });
        await _ca.FullCrlAsync();
        delta = new X509CrlParser().ReadCrl(await _ca.App.CreateClient().GetByteArrayAsync($"/crl/{_ca.RootId}/delta.crl"));
        // Serials are hex strings, compared as base-16 big integers, and exactly one delta entry
        // may carry this one.
        Assert.Single(delta.GetRevokedCertificates(), e => e.SerialNumber.Equals(new BigInteger(againSerial, 16)));
    }

    /// <summary>
    /// Returns null when the serial is not on the list, Unspecified when its entry has no
    /// reason-code extension, and otherwise the decoded enumerated reason.
    /// </summary>
    static int? Reason(X509Crl crl, string serialHex)
    {
        var entry = crl.GetRevokedCertificate(new BigInteger(serialHex, 16));
        if (entry is null) return null;
        var ext = entry.GetExtensionValue(X509Extensions.ReasonCode);
        return ext is null ? CrlReason.Unspecified : DerEnumerated.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext)).IntValueExact;
    }

    /// <summary>Asks the CA's OCSP responder (POST, or the GET form of RFC 6960 A.1) and checks its signature.</summary>
    async Task<object?> Ocsp(string serialHex, bool post = false)
    {
        var root = new X509CertificateParser().ReadCertificate(await Admin.GetByteArrayAsync($"/bff/cas/{_ca.RootId}/cer"));
        var request = new OcspReqGenerator();
        // The certificate id hashes the root's name and key with SHA-1 and adds the serial parsed
        // from hex.
        request.AddRequest(new CertificateID(CertificateID.DigestSha1, root, new BigInteger(serialHex, 16)));
        var der = request.Generate().GetEncoded();
        // An anonymous client is used, so OCSP must answer without a sign-in.
        var anonymous = _ca.App.CreateClient();
        // The GET form puts the base64 DER in the path, URL-escaped because base64 can contain
        // '/', '+' and '='.
        var response = new OcspResp(post
            ? await (await anonymous.PostAsync($"/ocsp/{_ca.RootId}", new ByteArrayContent(der))).Content.ReadAsByteArrayAsync()
            : await anonymous.GetByteArrayAsync($"/ocsp/{_ca.RootId}/{Uri.EscapeDataString(Convert.ToBase64String(der))}"));
        var basic = (BasicOcspResp)response.GetResponseObject();
        // The response must be signed by the root's own key and hold one status: RevokedStatus for
        // revoked or held serials, null for good.
        Assert.True(basic.Verify(root.GetPublicKey()));
        return basic.Responses.Single().GetCertStatus();
    }

    [Fact]
    public async Task Csr_must_meet_the_template_key_size_and_san_types()
    {
        var webServer = await _ca.TemplateId("WebServer");
        // A 1024-bit RSA key and an e-mail SAN are each refused against the WebServer template,
        // with 400 and a csr-validation problem in the body.
        using var small = RSA.Create(1024);
        var weak = new CertificateRequest("CN=weak.test.local", small, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        using var key = RSA.Create(2048);
        var mailRequest = new CertificateRequest("CN=mail.test.local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddEmailAddress("someone@test.local");
        mailRequest.CertificateExtensions.Add(san.Build());

        foreach (var csr in new[] { weak, mailRequest.CreateSigningRequestPem() })
        {
            var response = await Admin.PostAsJsonAsync("/bff/certificates/sign-csr", new { csrPem = csr, templateId = webServer, issuingCaId = _ca.RootId });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("csr-validation", await response.Content.ReadAsStringAsync());
        }
        // An inactive template issues nothing.
        var response2 = await Admin.PostAsJsonAsync("/bff/certificates/sign-csr",
            new { csrPem = CaServer.Csr("x.test.local"), templateId = await _ca.TemplateId("DeviceMachine"), issuingCaId = _ca.RootId });
        // DeviceMachine is never activated by the fixture, so the request against it is refused
        // with 400.
        Assert.Equal(HttpStatusCode.BadRequest, response2.StatusCode);
    }
}

/// <summary>The free tier's certificate cap (10) on a database of its own.</summary>
public class CaLicenceCapTests : IClassFixture<CaServer>
{
    /// <summary>
    /// A CaServer of its own, so certificates issued by CaJobTests do not count toward this cap.
    /// </summary>
    readonly CaServer _ca;

    public CaLicenceCapTests(CaServer ca) => _ca = ca;

    [Fact]
    public async Task The_eleventh_certificate_is_refused_with_402()
    {
        // The fixture issues no certificates itself, so these ten fill the cap exactly and the
        // next sign-csr gets 402.
        for (var i = 0; i < 10; i++) await _ca.IssueAsync($"cap{i}.test.local");
        var response = await _ca.Admin.PostAsJsonAsync("/bff/certificates/sign-csr",
            new { csrPem = CaServer.Csr("cap10.test.local"), templateId = await _ca.TemplateId("WebServer"), issuingCaId = _ca.RootId });
        Assert.Equal(HttpStatusCode.PaymentRequired, response.StatusCode);
    }
}
