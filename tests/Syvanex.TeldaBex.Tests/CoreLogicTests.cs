/*
 * Tests the core services directly, without the web host, by wiring each one to Fake<T>
 * repositories whose handlers read and write local lists and dictionaries, so a test can check
 * afterwards what a service stored. Enrollment runs against a real CA engine initialised on a
 * temporary key directory. Mail, webhook and ACME tests each open a loopback listener first and
 * then drive the service against it, awaiting what the listener captured. Profile building and
 * PEM/PFX conversion are checked purely in memory by round trips. Fake<T> at the end supplies
 * every interface: it dispatches calls by method name and returns defaults for the rest.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Core.KeyStorage;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Apple;
using Syvanex.TeldaBex.Core.Services.Notifications;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The facts share no state; each builds its own fakes, listeners and temporary directories.
/// </summary>
public class CoreLogicTests
{
    /// <summary>
    /// One enrollment service is taken through four outcomes in sequence, and the order matters:
    /// the rule and the licence count set by later steps would change the earlier ones.
    /// </summary>
    [Fact]
    public async Task EnrollAsyncIssuesQueuesRejectsAndHonoursTheCertificateCap()
    {
        // These collections hold the fakes' state: the CA saved at initialisation, the templates
        // created below, the requests the service saves, and the approval rules it reads.
        var cas = new List<CertificateAuthority>();
        var templates = new Dictionary<Guid, CertificateTemplate>();
        var requests = new Dictionary<Guid, EnrollmentRequest>();
        var rules = new List<EnrollmentApprovalRule>();
        // Captured by the licence-usage handler and read on each call, so raising it later changes
        // the count the service sees.
        var licensed = 0;
        // The first CA saved is the one GetActiveAsync and GetByIdAsync return. The SaveAsync
        // handler's null result is discarded, because Fake<T> answers a plain Task with a
        // completed task.
        var caRepo = Fake<ICaRepository>.With(
            ("SaveAsync", a => { cas.Add((CertificateAuthority)a[0]!); return null; }),
            ("GetActiveAsync", _ => cas.FirstOrDefault()),
            ("GetByIdAsync", a => cas.FirstOrDefault(c => c.Id == (Guid)a[0]!)));
        var templateRepo = Fake<ITemplateRepository>.With(("GetByIdAsync", a => templates.GetValueOrDefault((Guid)a[0]!)));
        // A fresh temporary directory per run, so keys from earlier runs are not picked up.
        var keyDir = Directory.CreateTempSubdirectory().FullName;
        var engine = new BouncyCastleCaEngine(
            new DpapiFileKeyStorageProvider(Options.Create(new KeyStorageOptions { KeyDirectoryPath = keyDir }), NullLogger<DpapiFileKeyStorageProvider>.Instance),
            caRepo, Fake<ICertificateRepository>.With(), templateRepo, Fake<ISystemSettingsRepository>.With(), Fake<ICaTrustStore>.With(),
            NullLogger<BouncyCastleCaEngine>.Instance);
        // Runs before any enrollment so that cas holds a root; the issuer assertion below expects
        // this common name.
        await engine.InitialiseAsync(new CaInitRequest { CommonName = "Test Root", KeyAlgorithm = KeyAlgorithm.Rsa2048, BaseUrl = "http://127.0.0.1" });

        // Requests are stored under their Id, so the assertions look up each outcome's status by
        // its RequestId.
        var enrollment = new EnrollmentService(engine, templateRepo,
            Fake<IEnrollmentRequestRepository>.With(
                ("SaveAsync", a => requests[((EnrollmentRequest)a[0]!).Id] = (EnrollmentRequest)a[0]!),
                ("GetByIdAsync", a => requests.GetValueOrDefault((Guid)a[0]!))),
            Fake<ICertificateRepository>.With(), Fake<IDeviceRepository>.With(), Fake<IAuditRepository>.With(),
            Fake<IRevocationRepository>.With(), NullLogger<EnrollmentService>.Instance, new FreeLicenseService(),
            Fake<ILicenseUsageService>.With(("CountLicensedCertificatesAsync", _ => licensed)),
            Fake<IEnrollmentApprovalRuleRepository>.With(("GetEnabledAsync", _ => rules)));

        // One CSR, for CN and DNS SAN web01.corp.test, is reused by every submission; only the
        // template changes.
        using var key = RSA.Create(2048);
        var csrRequest = new CertificateRequest("CN=web01.corp.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var sans = new SubjectAlternativeNameBuilder();
        sans.AddDnsName("web01.corp.test");
        csrRequest.CertificateExtensions.Add(sans.Build());
        var csr = csrRequest.CreateSigningRequestPem();
        EnrollmentSubmission Submit(CertificateTemplate t) => new() { CsrPem = csr, TemplateId = t.Id, Protocol = EnrollmentProtocol.RestApi, RequestedBy = "api" };
        // Registers the new template so that the template repository's GetByIdAsync can return it
        // to the service.
        CertificateTemplate Template(bool approval)
        {
            var t = new CertificateTemplate { Name = "Web", RequiresApproval = approval, AllowedSanTypes = [SanType.DnsName] };
            return templates[t.Id] = t;
        }

        var auto = Template(approval: false);
        var issued = await enrollment.EnrollAsync(Submit(auto));
        Assert.Equal(EnrollmentOutcome.OutcomeStatus.Issued, issued.Status);
        var cert = X509Certificate2.CreateFromPem(issued.Certificate!.Certificate.CertificatePem);
        Assert.Equal("CN=Test Root", cert.Issuer);
        Assert.Equal(EnrollmentRequestStatus.Approved, requests[issued.RequestId].Status);

        var pending = await enrollment.EnrollAsync(Submit(Template(approval: true)));
        Assert.Equal((EnrollmentOutcome.OutcomeStatus.PendingApproval, EnrollmentRequestStatus.Pending),
            (pending.Status, requests[pending.RequestId].Status));

        // The pattern matches the CSR subject, so even the template without approval is rejected.
        // The rule is cleared afterwards so later steps are not rejected.
        rules.Add(new EnrollmentApprovalRule { Name = "no web", Action = ApprovalRuleAction.AutoReject, SubjectPattern = "web01" });
        var rejected = await enrollment.EnrollAsync(Submit(auto));
        Assert.Equal((EnrollmentOutcome.OutcomeStatus.Rejected, EnrollmentRequestStatus.Rejected),
            (rejected.Status, requests[rejected.RequestId].Status));
        rules.Clear();

        // The Free tier allows 10 licensed certificates: the 11th is refused and nothing is stored.
        licensed = LicenseConstraints.Free.MaxCertificates;
        // Counting before and after shows that the refused enrollment saved no request.
        var before = requests.Count;
        await Assert.ThrowsAsync<LicenseCapExceededException>(() => enrollment.EnrollAsync(Submit(auto)));
        Assert.Equal(before, requests.Count);
        // A request that only waits for approval is still accepted.
        Assert.Equal(EnrollmentOutcome.OutcomeStatus.PendingApproval, (await enrollment.EnrollAsync(Submit(Template(approval: true)))).Status);
        // An unreadable CSR is a rejected request flagged as bad content.
        var garbage = await enrollment.EnrollAsync(new EnrollmentSubmission { CsrPem = "not a csr", TemplateId = auto.Id });
        // A rejected outcome with IsRequestContentInvalid set, not an exception.
        Assert.True(garbage.IsRequestContentInvalid);
    }

    [Fact]
    public async Task MailSenderFactorySendsSmtpMail()
    {
        // Port 0 lets the OS choose; LocalEndpoint after Start gives the actual port to put in the
        // settings.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Started before sending so the SMTP connection is accepted; its string result is the
        // session text checked below.
        var received = ServeOneSmtpSessionAsync(listener);
        var settings = new MailSettings
        {
            Provider = MailProvider.Smtp, SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
            SmtpUseTls = false, FromAddress = "teldabex@corp.test", ToAddresses = ["ops@corp.test"],
        };
        var factory = new MailSenderFactory(Fake<IFieldEncryptor>.With(), Fake<IHttpClientFactory>.With(), NullLoggerFactory.Instance);

        // A null reason comes with a usable sender; below, default MailSettings yield no sender.
        var sender = factory.Create(settings, out var reason);
        Assert.Null(reason);
        var result = await sender!.SendAsync("ops@corp.test", "Expiry warning", "plain", "<p>html</p>");

        Assert.True(result.Success, result.ErrorMessage);
        var session = await received;
        Assert.Contains("RCPT TO:<ops@corp.test>", session);
        Assert.Contains("Subject: Expiry warning", session);
        Assert.Null(factory.Create(new MailSettings(), out reason));
        listener.Stop();
    }

    [Fact]
    public async Task WebhookSenderSignsThePayload()
    {
        using var http = new HttpListener();
        var port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Reads the body and the three headers of a single request, then answers 204 so SendAsync
        // can report success.
        var serve = http.GetContextAsync().ContinueWith(t =>
        {
            var ctx = t.Result;
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var headers = (ctx.Request.Headers["X-TeldaBex-Timestamp"], ctx.Request.Headers["X-TeldaBex-Signature"], ctx.Request.Headers["X-TeldaBex-Event"]);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return (body, headers);
        });

        var result = await new HttpWebhookSender(new HttpClient()).SendAsync($"http://127.0.0.1:{port}/hook", "s3cret", """{"a":1}""", "CertificateExpiring", Guid.NewGuid());

        Assert.True(result.Success, result.ErrorMessage);
        var (body, (timestamp, signature, evt)) = await serve;
        // The signature is lowercase hex HMAC-SHA256, keyed with the secret, over
        // "timestamp.body". For a timestamp header T, the signed text is T + "." + {"a":1}.
        var expected = Convert.ToHexString(HMACSHA256.HashData("s3cret"u8.ToArray(), Encoding.UTF8.GetBytes(timestamp + "." + body))).ToLowerInvariant();
        Assert.Equal(("sha256=" + expected, "CertificateExpiring"), (signature, evt));
    }

    [Fact]
    public void MobileConfigRoundTripsItsUuid()
    {
        // Builds requests that differ only by SSID, so any UUID change comes from the profile
        // content alone.
        MobileConfigRequest Request(string ssid) => new()
        {
            ProfileName = "Group Wi-Fi", PayloadIdentifier = "app.syvanex.teldabex.group.1", Organization = "Corp",
            Certificates = [new MobileConfigCertificate("Root", [1, 2, 3], true)],
            Network = new MobileConfigNetwork { Kind = MobileConfigNetworkKind.WiFi, Ssid = ssid, AuthMode = MobileConfigWifiAuthMode.Machine },
        };

        var xml = MobileConfigBuilder.Build(Request("corp"));
        var uuid = MobileConfigBuilder.ReadProfileUuid(xml);

        Assert.True(Guid.TryParse(uuid, out _));
        // The server announces the UUID on one request and serves the profile on another: the same
        // content must give the same UUID, and a changed profile a new one.
        Assert.Equal(uuid, MobileConfigBuilder.ReadProfileUuid(MobileConfigBuilder.Build(Request("corp"))));
        Assert.NotEqual(uuid, MobileConfigBuilder.ReadProfileUuid(MobileConfigBuilder.Build(Request("guest"))));
        // Text that is not a profile gives null rather than throwing.
        Assert.Null(MobileConfigBuilder.ReadProfileUuid("<html/>"));
    }

    [Fact]
    public void CertificateConversionPemToPfxToPem()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=device01", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
        var converter = new CertificateConversionService();

        // PEM certificate plus PKCS#8 key in, password-protected PFX ("pw") out; the second call
        // reads that PFX with "pw" and writes PEM.
        var pfx = converter.Convert(Encoding.ASCII.GetBytes(cert.ExportCertificatePem()), Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem()),
            null, "", CertConversionFormat.Pfx, "pw");
        var pem = Encoding.ASCII.GetString(converter.Convert(pfx.Data, null, null, "pw", CertConversionFormat.Pem, "").Data);

        // The same PEM text is passed as certificate and key, so it must contain both.
        using var back = X509Certificate2.CreateFromPem(pem, pem);
        Assert.Equal((cert.Thumbprint, true), (back.Thumbprint, back.HasPrivateKey));
        // A wrong PFX password surfaces as CertConversionException.
        Assert.Throws<CertConversionException>(() => converter.Convert(pfx.Data, null, null, "wrong", CertConversionFormat.Pem, ""));
    }

    [Fact]
    public async Task AcmeServiceIssuesThroughPebbleWithHttp01()
    {
        // Pebble (Debian package) is the ACME CA; its HTTP-01 validations come back to this test's
        // listener on loopback.
        var httpPort = FreePort();
        // HTTP-01 validations are sent to httpPort, where the listener below answers them.
        var pebble = Pebble.Start(httpPort);
        try
        {
            var orders = new List<AcmeOrder>();
            using var challenges = new HttpListener();
            challenges.Prefixes.Add($"http://localhost:{httpPort}/");
            challenges.Start();
            // For each request, the last path segment is the token. It is looked up in every saved
            // order's challenge JSON, whose property values carry token and keyAuthorization. A
            // match returns 200 with the key authorization; otherwise the default JsonElement is
            // Undefined and an empty 404 is returned.
            _ = Task.Run(async () =>
            {
                while (challenges.IsListening)
                {
                    var ctx = await challenges.GetContextAsync();
                    var token = ctx.Request.Url!.AbsolutePath.Split('/').Last();
                    var answer = orders.Select(o => System.Text.Json.JsonDocument.Parse(o.HttpChallengeTokensJson!).RootElement)
                        .SelectMany(e => e.EnumerateObject()).Select(p => p.Value)
                        .FirstOrDefault(v => v.GetProperty("token").GetString() == token);
                    var bytes = Encoding.ASCII.GetBytes(answer.ValueKind == System.Text.Json.JsonValueKind.Object ? answer.GetProperty("keyAuthorization").GetString()! : "");
                    ctx.Response.StatusCode = bytes.Length > 0 ? 200 : 404;
                    ctx.Response.OutputStream.Write(bytes);
                    ctx.Response.Close();
                }
            });

            var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            // Every CreateClient call, whatever the name, returns this one client.
            var httpFactory = Fake<IHttpClientFactory>.With(("CreateClient", _ => http));
            // Keys live only in memory; the same provider unprotects the stored PFX at the end.
            var protection = new EphemeralDataProtectionProvider();
            var acme = new AcmeService(
                Fake<IPublicCertificateRepository>.With(("SaveOrderAsync", a => { orders.Add((AcmeOrder)a[0]!); return null; })),
                Fake<IAcmeAccountRepository>.With(), Fake<IDnsProviderRepository>.With(), Fake<IFieldEncryptor>.With(),
                new Syvanex.TeldaBex.Core.Services.Dns.DnsProviderFactory(httpFactory, NullLoggerFactory.Instance),
                protection, httpFactory, NullLogger<AcmeService>.Instance);
            var account = new AcmeAccount { Name = "test", ContactEmail = "ops@corp.test", DirectoryUrl = pebble.DirectoryUrl };
            // Up to 50 registration attempts 400 ms apart, ending once AccountUrl is set. The
            // exception filter lets the 50th failure propagate.
            for (var i = 0; i < 50 && account.AccountUrl is null; i++)
            {
                try { await acme.RegisterAccountAsync(account, acceptTos: true); }
                catch (AcmeException) when (i < 49) { await Task.Delay(400); }
            }
            var cert = new PublicCertificate { CommonName = "localhost", ChallengeType = AcmeChallengeType.Http01 };

            var order = await acme.CreateOrderAsync(cert, account);
            await acme.TriggerChallengesAsync(order, account);
            var issued = false;
            // Up to 40 polls 250 ms apart, about ten seconds, before the assertion reports the
            // order's error.
            for (var i = 0; i < 40 && !issued; i++)
            {
                issued = await acme.PollOrderAsync(order, cert, account);
                if (!issued) await Task.Delay(250);
            }

            Assert.True(issued, order.ErrorMessage);
            Assert.Equal((AcmeOrderStatus.Completed, PublicCertificateStatus.Valid), (order.Status, cert.Status));
            // The PFX is stored as Base64 protected under this purpose string, and loads with an
            // empty password.
            var pfx = Convert.FromBase64String(protection.CreateProtector("Syvanex.TeldaBex.Acme.Keys").Unprotect(cert.EncryptedPfxBase64!));
            using var leaf = X509CertificateLoader.LoadPkcs12(pfx, string.Empty);
            Assert.Equal((cert.Thumbprint, true), (leaf.Thumbprint, leaf.HasPrivateKey));
            challenges.Stop();
        }
        finally
        {
            // Disposed even when an assertion fails, so the ACME server process does not outlive
            // the test.
            pebble.Dispose();
        }
    }
}

/// <summary>
/// An interface stand-in whose named members run the given handlers; every other member returns
/// a completed task with the default value, or an empty list.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Keyed by method name alone, so overloads of one name share a handler; With replaces the
    /// empty map.
    /// </summary>
    private Dictionary<string, Func<object?[], object?>> _on = new();

    public static T With(params (string Method, Func<object?[], object?> Handler)[] handlers)
    {
        // DispatchProxy returns the proxy typed as T; casting through object reaches its handler
        // map.
        var proxy = Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy)._on = handlers.ToDictionary(h => h.Method, h => h.Handler);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // A method without a handler gets null here, and the checks below turn that into a
        // default.
        var value = _on.TryGetValue(method!.Name, out var handler) ? handler(args ?? []) : null;
        var type = method.ReturnType;
        // A plain Task completes at once, and the handler's value is dropped.
        if (type == typeof(Task)) return Task.CompletedTask;
        // For Task<X>, FromResult is built for X by reflection. For example, the handler's boxed
        // licensed value 10 becomes a Task<int> of 10, and no handler gives a Task<int> of 0.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                .Invoke(null, [value ?? Default(inner)]);
        }
        return value ?? Default(type);
    }

    /// <summary>
    /// IReadOnlyList&lt;&gt; and IEnumerable&lt;&gt; become empty arrays, other value types a
    /// default instance, and void or reference types null.
    /// </summary>
    private static object? Default(Type t) =>
        t.IsGenericType && t.GetGenericTypeDefinition() is var g && (g == typeof(IReadOnlyList<>) || g == typeof(IEnumerable<>))
            ? Array.CreateInstance(t.GetGenericArguments()[0], 0)
            : t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
}
