/*
 * Drives the application in process through the shared ServerStartTests.Server fixture and checks
 * SCEP, EST, the REST API, API keys, the self-service portal, the CSR and conversion tools, script
 * signing and two background jobs on the free tier. Some tests make HTTP calls and expect 402, 401
 * or 403 from gated or keyed routes. Others resolve IScepService, IEstService and repositories
 * from a DI scope to reach the logic behind the gate. Admin caches one signed-in client, CaAsync
 * reuses the first listed CA, and SeedScepEndpointAsync writes endpoints into the database every
 * test here shares. PkcsReq builds the signed, enveloped request the SCEP service tests submit.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Core.Services.Est;
using Syvanex.TeldaBex.Core.Services.Scep;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// SCEP, EST, the REST API and its keys, the self-service portal, the tools and script signing,
/// through the real Program on the free tier: the Pro-only surfaces answer 402 behind the check.
/// </summary>
public class ProtocolJobTests : IClassFixture<ServerStartTests.Server>
{
    const string AdminPassword = "Protocol-Passw0rd!";
    /// <summary>
    /// Static, so it outlives the per-test class instances the test framework creates and every
    /// test shares one sign-in; because the Task itself is cached, concurrent callers await the
    /// same sign-in and a failed one stays failed for all later callers.
    /// </summary>
    static Task<HttpClient>? _admin;
    /// <summary>
    /// The fixture is shared by every test in the class, so its database keeps what earlier tests
    /// wrote; each test uses its own endpoint slugs, and checks such as an empty key list or a
    /// single self-service template hold only while no other test adds to them.
    /// </summary>
    readonly ServerStartTests.Server _server;

    public ProtocolJobTests(ServerStartTests.Server server) => _server = server;

    /// <summary>
    /// Each call gives a client with its own cookie store, so a new client is anonymous until it
    /// signs in; the same https base address is set on all of them.
    /// </summary>
    HttpClient NewClient() => _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });

    // One sign-in per fixture: the login route is rate-limited per address.
    Task<HttpClient> Admin() => _admin ??= SignInAdminAsync();

    /// <summary>
    /// Signs in on a fresh client, which then carries the console session for every test that
    /// awaits Admin.
    /// </summary>
    async Task<HttpClient> SignInAdminAsync()
    {
        var client = NewClient();
        await ServerStartTests.Server.FirstSignInAsync(client, AdminPassword);
        return client;
    }

    /// <summary>
    /// Example: NewCsrPem("CN=printer-1") makes a fresh 2048-bit RSA key, signs a PKCS#10 request
    /// with SHA-256 and PKCS#1 v1.5 padding and returns its PEM; the key is disposed on return, so
    /// only the request leaves this method.
    /// </summary>
    static string NewCsrPem(string subject)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
    }

    // The free tier's one root CA, made through the console, and the device template switched on.
    async Task<Guid> CaAsync(HttpClient admin)
    {
        (await admin.PutAsJsonAsync($"/api/v2/templates/{BuiltInTemplates.DeviceMachineId}", new { isActive = true })).EnsureSuccessStatusCode();
        // The device template is switched on at every call; after that an existing CA
        // short-circuits, so the first test to call this creates the root and every later call
        // returns the same id.
        var cas = await Json(await admin.GetAsync("/bff/cas"));
        if (cas.GetArrayLength() > 0) return cas[0].GetProperty("id").GetGuid();
        (await admin.PutAsJsonAsync("/bff/settings", new { serverUrl = "localhost" })).EnsureSuccessStatusCode();
        // Reached only when no CA is listed yet; the server URL setting is written before the root
        // is created, and the new CA's id is read from the creation response.
        return (await Json(await admin.PostAsJsonAsync("/bff/cas/root", new { commonName = "Protocol Root CA", keyAlgorithm = "Rsa2048", validityYears = 5 }))).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Writes through the repository in a scope disposed on return, so no HTTP creation route is
    /// involved; callers use the returned entity's Id. With caId null no issuing CA is pinned, and
    /// maxTokenUses defaults to 1, so a token redeems once.
    /// </summary>
    async Task<ScepEndpoint> SeedScepEndpointAsync(string slug, Guid? caId = null, int maxTokenUses = 1)
    {
        // An endpoint left from a Pro period: the free tier can't create one (J23), but its tokens stay manageable.
        using var scope = _server.Services.CreateScope();
        var ep = new ScepEndpoint { Slug = slug, Name = slug, TemplateId = BuiltInTemplates.DeviceMachineId, IssuingCaId = caId, ChallengeMode = ScepChallengeMode.Otp, MaxTokenUses = maxTokenUses };
        await scope.ServiceProvider.GetRequiredService<IScepEndpointRepository>().SaveAsync(ep);
        return ep;
    }

    [Fact]
    public async Task J22_ScepEnrolment()
    {
        var client = NewClient();
        // An anonymous client gets 402 on every SCEP route, including a POST whose body is only an
        // empty DER sequence (0x30 0x00), so the gate answers without needing a valid message.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync("/scep/devices?operation=GetCACaps")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync("/scep/devices/pkiclient.exe?operation=GetCACert")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.PostAsync("/scep/devices?operation=PKIOperation", new ByteArrayContent([0x30, 0x00]))).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync("/scep/devices/mscep_admin")).StatusCode);
    }

    [Fact]
    public async Task J23_ManageScepEndpoints()
    {
        var admin = await Admin();
        var body = new { slug = "routers", name = "Routers", templateId = BuiltInTemplates.DeviceMachineId, challengeMode = "Static", staticPassword = "Static-Passw0rd-123!" };
        // Both route forms of creation refuse a body that is otherwise complete, and the listing
        // checked next holds no endpoint with that slug.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/bff/scep-endpoints", body)).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/bff/api/scep-endpoints", body)).StatusCode);
        Assert.DoesNotContain((await Json(await admin.GetAsync("/bff/scep-endpoints"))).EnumerateArray(), e => e.GetProperty("slug").GetString() == "routers");

        // An endpoint that already exists stays editable and removable, tokens and all.
        var ep = await SeedScepEndpointAsync("legacy");
        // Issuing a token for the seeded endpoint is accepted on the free tier.
        await Json(await admin.PostAsJsonAsync($"/bff/scep-endpoints/{ep.Id}/tokens", new { count = 1, expiryMinutes = 5 }));
        Assert.Equal("Legacy", (await Json(await admin.PutAsJsonAsync($"/bff/api/scep-endpoints/{ep.Id}", new { name = "Legacy", enforceApprovalRules = true, isEnabled = false }))).GetProperty("name").GetString());
        // Deletion goes through the /bff/api route and the 404 is checked on the /bff route, so
        // both prefixes address the same stored endpoint.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/bff/api/scep-endpoints/{ep.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/bff/scep-endpoints/{ep.Id}")).StatusCode);
    }

    [Fact]
    public async Task J24_ScepEnrolmentTokens()
    {
        var admin = await Admin();
        var ep = await SeedScepEndpointAsync("tokens");
        // Two tokens in one call; the hint " pc-7 " carries spaces that the listing below shows
        // trimmed.
        var issued = await Json(await admin.PostAsJsonAsync($"/bff/scep-endpoints/{ep.Id}/tokens", new { count = 2, deviceHint = " pc-7 ", expiryMinutes = 60 }));
        Assert.Equal(2, issued.GetArrayLength());
        var first = issued[0].GetProperty("id").GetGuid();

        // Revokes only the first token, leaving one token of each status.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/bff/scep-endpoints/{ep.Id}/tokens/{first}")).StatusCode);
        var listed = (await Json(await admin.GetAsync($"/bff/scep-endpoints/{ep.Id}/tokens"))).EnumerateArray().ToList();
        // Order() sorts the statuses, so the check holds whatever order the listing returns:
        // "Pending" sorts before "Revoked".
        Assert.Equal(["Pending", "Revoked"], listed.Select(t => t.GetProperty("status").GetString()).Order());
        Assert.All(listed, t => Assert.Equal("pc-7", t.GetProperty("deviceHint").GetString()));
        // The listing carries no token property, so the token value is not shown after issue; only
        // the first entry is checked.
        Assert.False(listed[0].TryGetProperty("token", out _));

        // A token is revoked only through its own endpoint; counts are bounded.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/bff/scep-endpoints/{Guid.NewGuid()}/tokens/{first}")).StatusCode);
        // A count of 101 gets 400 while 2 passed above, so the limit lies between 2 and 100.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/bff/scep-endpoints/{ep.Id}/tokens", new { count = 101, expiryMinutes = 60 })).StatusCode);
    }

    // Beneath the gate: a SCEP client's PKCSReq, signed and enveloped to the CA, redeems a one-time token once.
    [Fact]
    public async Task ScepService_issues_on_a_one_time_token_and_refuses_its_reuse()
    {
        // Pins the endpoint to the free tier's CA so an issuing CA exists for enrolment.
        var ep = await SeedScepEndpointAsync("scep-enrol", await CaAsync(await Admin()));
        using var scope = _server.Services.CreateScope();
        var scep = scope.ServiceProvider.GetRequiredService<IScepService>();
        // A token valid for an hour, with no device hint and no identity binding; its Password is
        // the challenge the client puts in its CSR.
        var token = await scope.ServiceProvider.GetRequiredService<IScepChallengeRepository>().CreateOneTimeAsync(ep, null, DateTime.UtcNow.AddHours(1), null, null);
        // GetCaCertAsync returns a certificates-only CMS structure; the first certificate in it is
        // taken as the CA certificate, used both to envelope requests and to check the RA
        // certificate below.
        var caCert = new CmsSignedData((await scep.GetCaCertAsync("scep-enrol", null, null))!.CaCertDer).GetCertificates().EnumerateMatches(null).First();

        // The request carries the token's password and CN=router-1 and arrives from 127.0.0.1.
        var issued = await scep.ProcessEnrollAsync("scep-enrol", PkcsReq(caCert, token.Password, "router-1"), "127.0.0.1");
        Assert.Equal(ScepEnrollOutcome.Issued, issued.Outcome);
        // The CertRep is signed by the CA's RA certificate and says SUCCESS (pkiStatus 0).
        var reply = new CmsSignedData(issued.SignedResponseDer!);
        // Single() requires exactly one signer, and the RA certificate must travel inside the
        // reply because it is looked up there by the signer's id.
        var signer = reply.GetSignerInfos().GetSigners().Single();
        var raCert = reply.GetCertificates().EnumerateMatches(signer.SignerID).Single();
        Assert.True(signer.Verify(raCert));
        // BouncyCastle's Verify throws on a bad signature, so the test fails unless the RA
        // certificate was issued under the CA key.
        raCert.Verify(caCert.GetPublicKey());
        // Reads the first value of that signed attribute as a string and expects "0".
        Assert.Equal("0", signer.SignedAttributes[new DerObjectIdentifier("2.16.840.1.113733.1.9.3")].AttrValues[0].ToString());
        // The same token again, with another CN: the one-use limit gives UsedChallenge, not a
        // second certificate.
        Assert.Equal(ScepEnrollOutcome.UsedChallenge, (await scep.ProcessEnrollAsync("scep-enrol", PkcsReq(caCert, token.Password, "router-2"), "127.0.0.1")).Outcome);
        // A password matching no token gives BadChallenge.
        Assert.Equal(ScepEnrollOutcome.BadChallenge, (await scep.ProcessEnrollAsync("scep-enrol", PkcsReq(caCert, "guessed", "router-3"), "127.0.0.1")).Outcome);

        // A token of an endpoint allowing two uses enrols a second device for its own certificate.
        var shared = await SeedScepEndpointAsync("scep-shared", ep.IssuingCaId, maxTokenUses: 2);
        // Same CA as the first endpoint, with MaxTokenUses 2.
        var sharedToken = await scope.ServiceProvider.GetRequiredService<IScepChallengeRepository>().CreateOneTimeAsync(shared, null, DateTime.UtcNow.AddHours(1), null, null);
        Assert.Equal(ScepEnrollOutcome.Issued, (await scep.ProcessEnrollAsync("scep-shared", PkcsReq(caCert, sharedToken.Password, "router-a"), null)).Outcome);
        // The second redemption also issues, and a null remote address is accepted; the database
        // query then confirms the second device's certificate was stored under its own subject.
        Assert.Equal(ScepEnrollOutcome.Issued, (await scep.ProcessEnrollAsync("scep-shared", PkcsReq(caCert, sharedToken.Password, "router-b"), null)).Outcome);
        Assert.True(await scope.ServiceProvider.GetRequiredService<TeldaBexDbContext>().IssuedCertificates.AnyAsync(c => c.SubjectDn.Contains("CN=router-b")));
    }

    // Beneath the gate: the NDES-style challenge URL mints only for the endpoint's credential (DOMAIN\user and
    // user@domain forms name the same account), and a token bound to an identity refuses a CSR naming another.
    [Fact]
    public async Task ScepService_mints_for_the_endpoint_credential_and_enforces_a_token_identity()
    {
        var caId = await CaAsync(await Admin());
        using var scope = _server.Services.CreateScope();
        var sp = scope.ServiceProvider;
        // Built by hand because this challenge mode needs a service username and a password held
        // only in the form IFieldEncryptor.Protect returns.
        var ep = new ScepEndpoint
        {
            Slug = "ndes", Name = "NDES", TemplateId = BuiltInTemplates.DeviceMachineId, IssuingCaId = caId, ChallengeMode = ScepChallengeMode.DynamicAdService,
            DynamicChallengeUsername = "ndes-svc", DynamicChallengePasswordProtected = sp.GetRequiredService<IFieldEncryptor>().Protect("Ndes-Passw0rd!"),
        };
        await sp.GetRequiredService<IScepEndpointRepository>().SaveAsync(ep);
        var scep = sp.GetRequiredService<IScepService>();

        // The domain parts differ (CORP and corp.example) and neither is refused, so both account
        // forms around "ndes-svc" mint a challenge.
        Assert.Equal(ScepMintChallengeOutcome.Minted, (await scep.MintDynamicChallengeAsync("ndes", @"CORP\ndes-svc", "Ndes-Passw0rd!", null, null)).Outcome);
        Assert.Equal(ScepMintChallengeOutcome.Minted, (await scep.MintDynamicChallengeAsync("ndes", "ndes-svc@corp.example", "Ndes-Passw0rd!", null, null)).Outcome);
        // Changing only the case of the password's first letter gives BadCredentials, so the
        // password check is case-sensitive; a different username is refused even with the right
        // password.
        Assert.Equal(ScepMintChallengeOutcome.BadCredentials, (await scep.MintDynamicChallengeAsync("ndes", "ndes-svc", "ndes-passw0rd!", null, null)).Outcome);
        Assert.Equal(ScepMintChallengeOutcome.BadCredentials, (await scep.MintDynamicChallengeAsync("ndes", "other", "Ndes-Passw0rd!", null, null)).Outcome);

        // Binds the token to the CN "router-9".
        var bound = await sp.GetRequiredService<IScepChallengeRepository>().CreateOneTimeAsync(ep, null, DateTime.UtcNow.AddHours(1), ScepIdentityField.Cn, "router-9");
        var caCert = new CmsSignedData((await scep.GetCaCertAsync("ndes", null, null))!.CaCertDer).GetCertificates().EnumerateMatches(null).First();
        // A CSR naming router-1 gets IdentityMismatch, and the token still issues for the matching
        // request that follows, so the refusal did not use it up.
        Assert.Equal(ScepEnrollOutcome.IdentityMismatch, (await scep.ProcessEnrollAsync("ndes", PkcsReq(caCert, bound.Password, "router-1"), null)).Outcome);
        Assert.Equal(ScepEnrollOutcome.Issued, (await scep.ProcessEnrollAsync("ndes", PkcsReq(caCert, bound.Password, "router-9"), null)).Outcome);
    }

    /// <summary>
    /// Builds a SCEP request: a PKCS#10 CSR for CN=cn holding the challenge, enveloped to the CA
    /// certificate, then signed with the same key under a self-signed certificate. Each call makes
    /// a new 2048-bit key pair, so no two requests share a key.
    /// </summary>
    static byte[] PkcsReq(BcCertificate caCert, string challenge, string cn)
    {
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var keys = keyGen.GenerateKeyPair();
        // The challenge goes in as the PKCS#9 challengePassword attribute, a printable string
        // inside a set; the CSR is signed with the new private key.
        var csr = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=" + cn), keys.Public,
            new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtChallengePassword, new DerSet(new DerPrintableString(challenge)))), keys.Private);
        var envelope = new CmsEnvelopedDataGenerator();
        // Key transport to the CA certificate's public key, so only the holder of the CA key can
        // open the CSR.
        envelope.AddKeyTransRecipient(caCert);
        // The DER-encoded CSR is encrypted with AES-256-CBC.
        var enveloped = envelope.Generate(new CmsProcessableByteArray(csr.GetEncoded()), CmsEnvelopedGenerator.Aes256Cbc);

        // A self-signed certificate for the new key, because the CMS signer is identified by a
        // certificate; serial 1 and issuer equal to subject.
        var self = new X509V3CertificateGenerator();
        self.SetSerialNumber(BigInteger.One);
        self.SetIssuerDN(new X509Name("CN=" + cn));
        self.SetSubjectDN(new X509Name("CN=" + cn));
        // Validity starts an hour in the past and ends a day ahead.
        self.SetNotBefore(DateTime.UtcNow.AddHours(-1));
        self.SetNotAfter(DateTime.UtcNow.AddDays(1));
        self.SetPublicKey(keys.Public);
        var signerCert = self.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
        // Makes a signed attribute whose OID is the given final arc appended to
        // 2.16.840.1.113733.1.9, the same arc as the status attribute read from the reply; the
        // value goes in a one-element set.
        static CmsAttribute Attr(string oid, Asn1Encodable value) => new(new DerObjectIdentifier("2.16.840.1.113733.1.9." + oid), new DerSet(value));
        var signed = new CmsSignedDataGenerator();
        // Three signed attributes: the printable string "19", the CN, and 16 random bytes that
        // differ on every call.
        signed.AddSigner(keys.Private, signerCert, CmsSignedGenerator.DigestSha256, new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(
            Attr("2", new DerPrintableString("19")), Attr("7", new DerPrintableString(cn)), Attr("5", new DerOctetString(RandomNumberGenerator.GetBytes(16))))), null);
        // Includes the signer certificate so the receiver can find it inside the message.
        signed.AddCertificate(signerCert);
        // The true argument encapsulates the enveloped data inside the SignedData, so the content
        // travels with the signature.
        return signed.Generate(new CmsProcessableByteArray(enveloped.GetEncoded()), true).GetEncoded();
    }

    // Beneath the gate: EST issues from the pinned CA, answers a client's retry with the same certificate, and
    // refuses a re-enrolment whose CSR names another subject than the certificate it renews.
    [Fact]
    public async Task EstService_issues_answers_a_retry_with_the_same_certificate_and_checks_reenrolment_identity()
    {
        var caId = await CaAsync(await Admin());
        using var scope = _server.Services.CreateScope();
        // The EST endpoint is pinned to the CA and saved directly, since creation over HTTP is
        // refused on the free tier.
        await scope.ServiceProvider.GetRequiredService<IEstEndpointRepository>().SaveAsync(
            new EstEndpoint { Slug = "est-enrol", Name = "EST", TemplateId = BuiltInTemplates.DeviceMachineId, IssuingCaId = caId });
        var est = scope.ServiceProvider.GetRequiredService<IEstService>();
        // One CSR is reused for the first enrolment and the retry.
        var csr = NewCsrPem("CN=printer-1");

        var first = await est.SimpleEnrollAsync("est-enrol", csr, "printer-1", "127.0.0.1");
        Assert.Equal(EstEnrollOutcome.Issued, first.Outcome);
        // The same CSR and arguments again; the leaf certificates compare byte for byte, so the
        // retry returns the certificate already issued.
        var retry = await est.SimpleEnrollAsync("est-enrol", csr, "printer-1", "127.0.0.1");
        // Single() requires the PKCS#7 reply to carry exactly one certificate; its DER is
        // hex-encoded for comparison.
        static string Leaf(EstEnrollResult r) => Convert.ToHexString(new CmsSignedData(r.Pkcs7Der!).GetCertificates().EnumerateMatches(null).Single().GetEncoded());
        Assert.Equal(Leaf(first), Leaf(retry));

        var cert = new CmsSignedData(first.Pkcs7Der!).GetCertificates().EnumerateMatches(null).Single();
        // The PEM is built by hand as one unwrapped base64 line between the headers.
        var certPem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(cert.GetEncoded()) + "\n-----END CERTIFICATE-----";
        // The re-enrolment CSR names CN=printer-2 while the presented certificate is for
        // printer-1, which gives Unauthorized.
        Assert.Equal(EstEnrollOutcome.Unauthorized, (await est.SimpleReEnrollAsync("est-enrol", NewCsrPem("CN=printer-2"), certPem, "printer-1", null)).Outcome);
        // An unknown slug gives EndpointNotFound, even with null arguments after the CSR.
        Assert.Equal(EstEnrollOutcome.EndpointNotFound, (await est.SimpleEnrollAsync("nowhere", csr, null, null)).Outcome);
    }

    [Fact]
    public async Task J25_EstEnrolment()
    {
        var client = NewClient();
        // The bodies are placeholders ("MIIB"); the gate answers 402 without a valid request.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync("/.well-known/est/devices/cacerts")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.PostAsync("/.well-known/est/devices/simpleenroll", new StringContent("MIIB"))).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.PostAsync("/.well-known/est/devices/simplereenroll", new StringContent("MIIB"))).StatusCode);
    }

    [Fact]
    public async Task J26_ManageEstEndpoints()
    {
        var admin = await Admin();
        // Creation is refused with 402, and the listing checked next holds nothing under that
        // slug.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/bff/api/est-endpoints",
            new { slug = "devices", name = "Devices", templateId = BuiltInTemplates.DeviceMachineId })).StatusCode);
        Assert.DoesNotContain((await Json(await admin.GetAsync("/bff/api/est-endpoints"))).EnumerateArray(), e => e.GetProperty("slug").GetString() == "devices");

        // An endpoint that already exists stays editable and removable; without a CA it must enforce approval rules.
        var ep = new EstEndpoint { Slug = "legacy-est", Name = "Legacy", TemplateId = BuiltInTemplates.DeviceMachineId, EnforceApprovalRules = true };
        // Saved directly, so the endpoint exists with no CA and with approval rules on.
        using (var scope = _server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IEstEndpointRepository>().SaveAsync(ep);
        // Disabling is an allowed update, and the response body carries the new isEnabled value.
        Assert.False((await Json(await admin.PutAsJsonAsync($"/bff/api/est-endpoints/{ep.Id}", new { isEnabled = false }))).GetProperty("isEnabled").GetBoolean());
        // Turning approval rules off on an endpoint with no CA gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/bff/api/est-endpoints/{ep.Id}", new { enforceApprovalRules = false })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/bff/api/est-endpoints/{ep.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/bff/api/est-endpoints/{ep.Id}")).StatusCode);
    }

    [Fact]
    public async Task J27_RestApiEnrolment()
    {
        var admin = await Admin();
        // Key creation is refused, so no key exists for the /api/v1 calls below.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/bff/api/api-keys", new { name = "mdm", scope = "Enroll" })).StatusCode);
        // The console cookie opens no API route: the API takes only a key.
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.PostAsJsonAsync("/api/v1/enrollment", new { csrPem = NewCsrPem("CN=api") })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await NewClient().GetAsync($"/api/v1/enrollment/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task J28_RestApiReads()
    {
        var client = NewClient();
        // Each read route gives 401 without a key; "01" is only a sample serial.
        foreach (var path in new[] { "/api/v1/ca", "/api/v1/certificates", "/api/v1/certificates/01/pem", "/api/v1/templates" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(path)).StatusCode);
    }

    [Fact]
    public async Task J29_RestApiDeviceRegistry()
    {
        var client = NewClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/devices")).StatusCode);
        // Both listing and registering devices need a key.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/v1/devices", new { fqdn = "pc1.example.test" })).StatusCode);
    }

    [Fact]
    public async Task J30_ManageApiKeys()
    {
        var admin = await Admin();
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/bff/api/api-keys", new { name = "reader", scope = "Read" })).StatusCode);
        // The key list stays empty, which also relies on no other test in the class creating a
        // key.
        Assert.Equal(0, (await Json(await admin.GetAsync("/bff/api/api-keys"))).GetArrayLength());
        // Deleting an unknown id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/bff/api/api-keys/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task J45_SelfServicePortal()
    {
        // UserAuth is made active and offered for self-service before a console user in the
        // "users" role is created with 201 Created.
        var admin = await Admin();
        (await admin.PutAsJsonAsync($"/api/v2/templates/{BuiltInTemplates.UserAuthId}", new { isActive = true, availableSelfService = true })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/auth/admin/users",
            new { username = "portal.user", password = "Portal-Passw0rd-1!", displayName = "Portal User", role = "users" })).StatusCode);

        var user = NewClient();
        // The new user signs in on its own client, so its cookie is separate from the admin's.
        await Json(await user.PostAsJsonAsync("/auth/login", new { username = "portal.user", password = "Portal-Passw0rd-1!" }));
        // The portal user is refused the admin dashboard with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/bff/dashboard")).StatusCode);

        var templates = await Json(await user.GetAsync("/bff/portal/templates"));
        // The portal lists exactly one template, UserAuth, so no other template is offered for
        // self-service at this point.
        Assert.Equal(["UserAuth"], templates.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // The request stays Pending rather than being issued at once.
        var enrolled = await Json(await user.PostAsJsonAsync("/bff/portal/enroll", new { templateId = BuiltInTemplates.UserAuthId, csrPem = NewCsrPem("CN=portal.user") }));
        Assert.Equal("Pending", enrolled.GetProperty("status").GetString());
        // A template not offered for self-service is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/bff/portal/enroll", new { templateId = BuiltInTemplates.AgentMtlsId, csrPem = NewCsrPem("CN=x") })).StatusCode);

        // The user's enrollment list holds exactly that one request, and the certificate list is
        // still empty.
        var mine = await Json(await user.GetAsync("/bff/my-enrollments"));
        Assert.Equal(enrolled.GetProperty("id").GetGuid(), Assert.Single(mine.EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(0, (await Json(await user.GetAsync("/bff/my-certificates"))).GetArrayLength());

        // Once an administrator approves it, the certificate shows among the user's own.
        await CaAsync(admin);
        // With a CA made sure of just before, approving returns the issued serial number, which
        // must then be the user's only certificate.
        var serial = (await Json(await admin.PostAsJsonAsync($"/bff/enrollments/{enrolled.GetProperty("id")}/approve", new { comment = "ok" }))).GetProperty("serialNumber").GetString();
        Assert.Equal(serial, Assert.Single((await Json(await user.GetAsync("/bff/my-certificates"))).EnumerateArray()).GetProperty("serialNumber").GetString());
    }

    [Fact]
    public async Task J46_ToolsCsrPfxAndConversion()
    {
        var admin = await Admin();
        // The server makes the key and the CSR and keeps the key; the lower-case country and the
        // organization containing a comma are checked in the subject below.
        var pending = await Json(await admin.PostAsJsonAsync("/bff/tools/csr", new { commonName = "web01", country = "us", organization = "Acme, Inc.", sans = "web01.example.test", keySize = 2048 }));
        var id = pending.GetProperty("id").GetGuid();

        // The CA outside signs the CSR; completing returns the kept key with the certificate.
        using var caKey = RSA.Create(2048);
        // A CA made in the test and marked as a CA by basic constraints signs the server's CSR.
        var caRequest = new CertificateRequest("CN=Outside CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // UnsafeLoadCertificateExtensions copies the CSR's requested extensions into
        // CertificateExtensions, so Create below puts them, such as the SANs, into the
        // certificate.
        var csr = CertificateRequest.LoadSigningRequestPem(pending.GetProperty("csrPem").GetString()!, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        // The country came back upper-cased and the organization, because it contains a comma, is
        // quoted.
        Assert.Equal("CN=web01, O=\"Acme, Inc.\", C=US", csr.SubjectName.Name);
        // Issued for 30 days with serial bytes 1, 2, 3.
        using var leaf = csr.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), [1, 2, 3]);
        // Completion answers with the certificate and the private key kept since the CSR was made.
        var done = await Json(await admin.PostAsJsonAsync($"/bff/apps/csrs/{id}/complete", new { certificatePem = leaf.ExportCertificatePem() }));
        // Completing the same request a second time gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/bff/apps/csrs/{id}/complete", new { certificatePem = leaf.ExportCertificatePem() })).StatusCode);

        // Packs the returned certificate and key into a password-protected PKCS#12; loading it
        // back with that password shows the key paired with the certificate.
        var pfx = await admin.PostAsJsonAsync($"/bff/apps/csrs/{id}/build-pfx",
            new { certPem = done.GetProperty("certPem").GetString(), keyPem = done.GetProperty("privateKeyPem").GetString(), password = "pfx-pass" });
        var pfxBytes = await pfx.Content.ReadAsByteArrayAsync();
        using (var loaded = X509CertificateLoader.LoadPkcs12(pfxBytes, "pfx-pass"))
            Assert.True(loaded.HasPrivateKey);

        // Posts that PKCS#12 as a multipart form with its password and "pem" as the target format;
        // the answer must contain a PEM certificate.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(pfxBytes), "certFile", "web01.pfx" },
            { new StringContent("pfx-pass"), "password" },
            { new StringContent("pem"), "outputFormat" },
        };
        var converted = await admin.PostAsync("/bff/tools/convert", form);
        Assert.Equal(HttpStatusCode.OK, converted.StatusCode);
        Assert.Contains("-----BEGIN CERTIFICATE-----", await converted.Content.ReadAsStringAsync());
        // A second CSR is discarded; afterwards no Pending CSR remains, since web01 was completed
        // and this one deleted.
        var discarded = (await Json(await admin.PostAsJsonAsync("/bff/tools/csr", new { commonName = "discard", keySize = 2048 }))).GetProperty("id");
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/bff/tools/csr/{discarded}")).StatusCode);
        Assert.Empty((await Json(await admin.GetAsync("/bff/tools/csr"))).EnumerateArray().Where(c => c.GetProperty("status").GetString() == "Pending"));
    }

    [Fact]
    public async Task J47_PowerShellScriptSigning()
    {
        var admin = await Admin();
        // A CA and an active code-signing template without approval let the certificate issue at
        // once.
        await CaAsync(admin);
        (await admin.PutAsJsonAsync($"/api/v2/templates/{BuiltInTemplates.CodeSigningId}", new { isActive = true, requiresApproval = false })).EnsureSuccessStatusCode();

        var signed = await Json(await admin.PostAsJsonAsync("/bff/tools/script-signing",
            new { fileName = "deploy.ps1", scriptContent = "Write-Output 'hello'\n", templateId = BuiltInTemplates.CodeSigningId.ToString(), signerName = "Ops" }));
        // Issued at once; the Authenticode step runs in Windows PowerShell, so here it reports that.
        Assert.Equal("Failed", signed.GetProperty("status").GetString());
        // The error names the Windows-only requirement, so these assertions hold only on a host
        // other than Windows.
        Assert.Contains("only supported on Windows", signed.GetProperty("errorMessage").GetString());
        // With no signed script, the download answers 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.GetAsync($"/bff/tools/script-signing/{signed.GetProperty("id")}/download")).StatusCode);
    }

    [Fact]
    public async Task Background_PortalCsrExpiry_and_ExpiredCredentialPurge_run_one_tick()
    {
        var admin = await Admin();
        // A CSR created now and aged eight days below by writing CreatedAt straight into the
        // database.
        var stale = (await Json(await admin.PostAsJsonAsync("/bff/tools/csr", new { commonName = "stale", keySize = 2048 }))).GetProperty("id").GetGuid();
        var ep = await SeedScepEndpointAsync("purge");
        using var scope = _server.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<TeldaBexDbContext>();
        // ExecuteUpdateAsync runs a single UPDATE in the database without loading or tracking the
        // row.
        await db.PortalCsrRequests.Where(r => r.Id == stale).ExecuteUpdateAsync(s => s.SetProperty(r => r.CreatedAt, DateTime.UtcNow.AddDays(-8)));
        var challenges = sp.GetRequiredService<IScepChallengeRepository>();
        // Both tokens are already expired, one by eight days and one by one day.
        var old = await challenges.CreateOneTimeAsync(ep, null, DateTime.UtcNow.AddDays(-8), null, null);
        var fresh = await challenges.CreateOneTimeAsync(ep, null, DateTime.UtcNow.AddDays(-1), null, null);

        // Hosted services come from the root provider; each job runs one pass against the test's
        // scoped provider.
        var hosted = _server.Services.GetServices<IHostedService>().ToList();
        await hosted.OfType<PortalCsrExpiryService>().Single().RunOnceForTestAsync(sp);
        await hosted.OfType<ExpiredCredentialPurgeService>().Single().RunOnceForTestAsync(sp);

        // A fresh scope, so the reads below come from the database and not from entities the first
        // scope already tracks.
        using var check = _server.Services.CreateScope();
        var csr = await check.ServiceProvider.GetRequiredService<IPortalCsrRepository>().GetByIdAsync(stale);
        // The eight-day-old CSR has left Pending.
        Assert.NotEqual(PortalCsrStatus.Pending, csr!.Status);
        var repo = check.ServiceProvider.GetRequiredService<IScepChallengeRepository>();
        // The token expired eight days ago is gone while the one expired a day ago remains, so the
        // purge cutoff lies between one and eight days past expiry.
        Assert.Null(await repo.GetByIdAsync(old.Id));
        Assert.NotNull(await repo.GetByIdAsync(fresh.Id));
    }
}
