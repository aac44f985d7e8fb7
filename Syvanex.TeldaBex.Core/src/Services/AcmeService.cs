/*
 * A hand-written RFC 8555 (ACME v2) client for public certificates. Every request after the
 * directory is a JWS signed with the account's ES256 key: the account is created with its JWK,
 * later calls name it by the account URL, and each call spends the nonce the previous answer
 * returned (a badNonce refusal is retried once with a fresh one). Registration can carry an
 * External Account Binding (HS256 over the account JWK). An order records, per identifier, the
 * authorization and the challenge of the certificate's type: HTTP-01 tokens with their key
 * authorizations for the /.well-known route, or DNS-01 TXT values, which are published through
 * the certificate's DNS provider when it has one. Polling finalizes a ready order with a fresh key
 * of the certificate's algorithm, downloads the chain and stores it, together with the key, as an
 * empty-password PFX protected under "Syvanex.TeldaBex.Acme.Keys". Account keys, EAB keys and
 * order keys are protected under the same purpose. A problem document from the CA becomes an
 * AcmeException carrying its type and detail.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Dns;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Keeps no state between calls. Each public method opens its own session from the stored account
/// and saves its changes through the repositories before it returns. CreateOrderAsync,
/// TriggerChallengesAsync and PollOrderAsync all go through AccountKey, which throws until
/// RegisterAccountAsync has stored an account URL and key, so registration has to come first.
/// </summary>
public sealed class AcmeService
{
    /// <summary>
    /// Data protected under one purpose can be unprotected only by a protector created with the
    /// same purpose. Changing this string therefore makes stored account keys, EAB keys, order keys
    /// and certificate PFXs unreadable.
    /// </summary>
    internal const string ProtectorPurpose = "Syvanex.TeldaBex.Acme.Keys";
    /// <summary>
    /// Used only to read the directory document in OpenSessionAsync. Web defaults match property
    /// names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IPublicCertificateRepository _certs;
    private readonly IAcmeAccountRepository _accounts;
    private readonly IDnsProviderRepository _dnsProviders;
    /// <summary>
    /// Used only for the DNS provider secrets in DnsProviderAsync. Those are protected by a
    /// different mechanism from the ACME keys, which go through _protector.
    /// </summary>
    private readonly IFieldEncryptor _encryptor;
    private readonly DnsProviderFactory _dnsFactory;
    private readonly IDataProtector _protector;
    private readonly IHttpClientFactory _httpClients;
    private readonly ILogger<AcmeService> _logger;

    public AcmeService(
        IPublicCertificateRepository certs,
        IAcmeAccountRepository accounts,
        IDnsProviderRepository dnsProviders,
        IFieldEncryptor encryptor,
        DnsProviderFactory dnsFactory,
        IDataProtectionProvider dataProtection,
        IHttpClientFactory httpClients,
        ILogger<AcmeService> logger)
    {
        _certs = certs;
        _accounts = accounts;
        _dnsProviders = dnsProviders;
        _encryptor = encryptor;
        _dnsFactory = dnsFactory;
        // Created once here and shared by every protect and unprotect call in the class.
        _protector = dataProtection.CreateProtector(ProtectorPurpose);
        _httpClients = httpClients;
        _logger = logger;
    }

    /// <summary>Protects an EAB HMAC key (base64url, as the CA hands it out) for storage.</summary>
    public string EncryptEabHmacKey(string hmacKey) => _protector.Protect(hmacKey.Trim());

    // ── Account ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Registers the account with its CA (or finds the existing registration for the same key)
    /// and stores the account URL, the protected key and the CA's terms-of-service URL.
    /// </summary>
    public async Task<AcmeAccount> RegisterAccountAsync(AcmeAccount account, bool acceptTos, CancellationToken ct = default)
    {
        // Reusing the stored key means a repeated registration reaches the same CA account,
        // because the CA identifies accounts by key. Only a first registration generates a fresh
        // P-256 key, which is the curve the session's JWK and ES256 header describe.
        using var key = account.EncryptedAccountKeyPem is { } stored
            ? LoadEcKey(_protector.Unprotect(stored))
            : ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // No kid is passed because no account URL exists yet, so every request in this session
        // embeds the full JWK.
        var session = await OpenSessionAsync(account.DirectoryUrl, key, kid: null, ct);

        var payload = new JsonObject
        {
            ["termsOfServiceAgreed"] = acceptTos,
            ["contact"] = new JsonArray("mailto:" + account.ContactEmail),
        };
        // The binding is added only when both the EAB key id and the protected HMAC key are
        // present; with either one missing, registration goes ahead without it.
        if (!string.IsNullOrEmpty(account.EabKid) && account.EncryptedEabHmacKeyBase64 is { } eab)
        {
            // The stored key is the base64url text the CA issued, so it is decoded to raw bytes
            // here. The binding is signed over the account JWK and names the newAccount URL.
            payload["externalAccountBinding"] = ExternalAccountBinding(
                session, account.EabKid, Base64UrlDecode(_protector.Unprotect(eab)), session.Directory.NewAccount);
        }

        using var response = await session.PostAsync(session.Directory.NewAccount, payload, ct);
        // The account URL comes from the Location header, not the body; without it nothing is
        // stored and the account stays unregistered.
        account.AccountUrl = response.Headers.Location?.ToString()
            ?? throw new AcmeException("The ACME server did not return an account URL.");
        // The key is stored only after the CA accepted the request, so a failed registration
        // leaves no key behind and a retry generates a new one.
        account.EncryptedAccountKeyPem = _protector.Protect(key.ExportPkcs8PrivateKeyPem());
        account.TermsOfServiceUrl = session.Directory.Meta?.TermsOfService;
        account.UpdatedAt = DateTime.UtcNow;
        // Uses UpdateAsync, so the account must already exist in the repository.
        await _accounts.UpdateAsync(account, ct);

        _logger.LogInformation("ACME account '{Name}' registered at {Url}.", account.Name, account.AccountUrl);
        return account;
    }

    // ── Order ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Places an order for the certificate's common name and SANs and records what each
    /// authorization needs. DNS-01 records are published at once when the certificate has a DNS
    /// provider (the order then waits for propagation); otherwise the order waits for the operator
    /// or the poller to trigger its challenges.
    /// </summary>
    public async Task<AcmeOrder> CreateOrderAsync(PublicCertificate cert, AcmeAccount account, CancellationToken ct = default)
    {
        // Throws unless the account is registered. The key is disposed on return, after the last
        // signed request.
        using var key = AccountKey(account);
        var session = await OpenSessionAsync(account.DirectoryUrl, key, account.AccountUrl, ct);

        var identifiers = new[] { cert.CommonName }.Concat(cert.SubjectAlternativeNames)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim().ToLowerInvariant())
            .Distinct()
            .ToList();
        var newOrder = new JsonObject
        {
            ["identifiers"] = new JsonArray(identifiers.Select(d => (JsonNode)new JsonObject { ["type"] = "dns", ["value"] = d }).ToArray()),
        };

        using var response = await session.PostAsync(session.Directory.NewOrder, newOrder, ct);
        var body = await ReadJsonAsync(response, ct);
        // The order URL comes from the Location header and is the only handle PollOrderAsync has
        // on the order later.
        var order = new AcmeOrder
        {
            PublicCertificateId = cert.Id,
            AcmeAccountId = account.Id,
            OrderUrl = response.Headers.Location?.ToString() ?? throw new AcmeException("The ACME server did not return an order URL."),
            FinalizeUrl = body.GetProperty("finalize").GetString(),
            ChallengeType = cert.ChallengeType,
        };

        // Any challenge type other than Http01 is treated as dns-01.
        var challengeType = cert.ChallengeType == AcmeChallengeType.Http01 ? "http-01" : "dns-01";
        var thumbprint = session.JwkThumbprint;
        var authorizations = new JsonArray();
        var httpTokens = new JsonObject();
        var dnsRecords = new JsonArray();

        // Each authorization is fetched with POST-as-GET (null payload), one signed request per
        // identifier.
        foreach (var authzUrl in body.GetProperty("authorizations").EnumerateArray().Select(a => a.GetString()!))
        {
            using var authzResponse = await session.PostAsync(authzUrl, null, ct);
            var authz = await ReadJsonAsync(authzResponse, ct);
            var value = authz.GetProperty("identifier").GetProperty("value").GetString()!;
            // For a wildcard the CA reports the identifier without "*." and sets wildcard to true.
            // Restoring the prefix keeps "*.example.com" and "example.com" apart as keys.
            var wildcard = authz.TryGetProperty("wildcard", out var w) && w.GetBoolean();
            var domain = wildcard ? "*." + value : value;
            var status = authz.GetProperty("status").GetString();

            // An authorization the CA already holds as valid (e.g. from an earlier order) needs
            // no challenge.
            if (status == "valid")
            {
                // No challengeUrl is recorded, so TriggerChallengesAsync skips this authorization.
                authorizations.Add(new JsonObject { ["url"] = authzUrl, ["domain"] = domain, ["status"] = status });
                continue;
            }

            // FirstOrDefault on JsonElements returns a default element whose ValueKind is
            // Undefined, which is why the next check tests ValueKind instead of null.
            var challenge = authz.GetProperty("challenges").EnumerateArray()
                .FirstOrDefault(c => c.GetProperty("type").GetString() == challengeType);
            if (challenge.ValueKind != JsonValueKind.Object)
                throw new AcmeException($"The ACME server offers no {challengeType} challenge for '{domain}'.");

            var token = challenge.GetProperty("token").GetString()!;
            // The key authorization is the token, a dot, then the account JWK thumbprint. It is
            // the exact text served for HTTP-01, and the input hashed for DNS-01.
            var keyAuthorization = token + "." + thumbprint;
            authorizations.Add(new JsonObject
            {
                ["url"] = authzUrl, ["domain"] = domain, ["status"] = status,
                ["challengeUrl"] = challenge.GetProperty("url").GetString(),
            });
            if (cert.ChallengeType == AcmeChallengeType.Http01)
            {
                // The key is the display domain, so a wildcard entry would be stored under
                // "*.example.com".
                httpTokens[domain] = new JsonObject { ["token"] = token, ["keyAuthorization"] = keyAuthorization };
            }
            else
            {
                // The TXT name uses the bare value, so "*.example.com" and "example.com" both map
                // to "_acme-challenge.example.com", each with its own TXT value. The value is the
                // unpadded base64url SHA-256 of the key authorization.
                dnsRecords.Add(new JsonObject
                {
                    ["domain"] = value,
                    ["name"] = "_acme-challenge." + value,
                    ["value"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(keyAuthorization))),
                });
            }
        }

        // Only one of the two challenge columns is filled, depending on the certificate's
        // challenge type.
        order.AuthorizationsJson = authorizations.ToJsonString();
        if (cert.ChallengeType == AcmeChallengeType.Http01)
            order.HttpChallengeTokensJson = httpTokens.ToJsonString();
        else
            order.DnsChallengeRecordsJson = dnsRecords.ToJsonString();

        // The CA reports ready when every authorization was already valid, so no challenge has to
        // be published or triggered.
        if (body.GetProperty("status").GetString() == "ready")
        {
            order.Status = AcmeOrderStatus.Ready;
        }
        else if (cert.ChallengeType == AcmeChallengeType.Dns01 && cert.DnsProviderId is { } providerId)
        {
            // If the provider lookup or any publish throws, the exception propagates and the order
            // is never saved, even though earlier records may already be published.
            var provider = await DnsProviderAsync(providerId, ct);
            var published = new JsonArray();
            foreach (var record in dnsRecords)
            {
                var domain = record!["domain"]!.GetValue<string>();
                await provider.PublishChallengeAsync(domain, record["value"]!.GetValue<string>(), ct);
                published.Add(domain);
            }
            // Records which domains this service published, so RemovePublishedRecordsAsync removes
            // only these. A wildcard and its base name give the same domain twice.
            order.DnsAutoPublishedDomainsJson = published.ToJsonString();
            order.Status = AcmeOrderStatus.WaitingForDnsPropagation;
        }
        else
        {
            // HTTP-01 orders, and DNS-01 orders without a provider, wait here until
            // TriggerChallengesAsync is called.
            order.Status = AcmeOrderStatus.Pending;
        }

        order.UpdatedAt = DateTime.UtcNow;
        // The order is persisted only at this point, after every CA call and DNS publish has
        // succeeded.
        await _certs.SaveOrderAsync(order, ct);
        _logger.LogInformation("ACME order {OrderId} placed for {Identifiers} ({Challenge}, {Status}).",
            order.Id, string.Join(", ", identifiers), challengeType, order.Status);
        return order;
    }

    /// <summary>
    /// Tells the CA that every pending challenge of the order is ready to be validated. The order
    /// then counts as Processing: it is polled, and its HTTP-01 tokens are still served.
    /// </summary>
    public async Task TriggerChallengesAsync(AcmeOrder order, AcmeAccount account, CancellationToken ct = default)
    {
        using var key = AccountKey(account);
        var session = await OpenSessionAsync(account.DirectoryUrl, key, account.AccountUrl, ct);

        // Authorizations that were already valid carry no challengeUrl and are skipped.
        foreach (var authz in ParseArray(order.AuthorizationsJson))
        {
            if (authz["challengeUrl"]?.GetValue<string>() is not { } challengeUrl) continue;
            // An empty JSON object, sent as the payload "e30", tells the CA to start validating.
            // That is different from a null payload, which would only fetch the challenge. The
            // response body is ignored; a refusal surfaces as an AcmeException from PostAsync.
            using var response = await session.PostAsync(challengeUrl, new JsonObject(), ct);
        }

        // Set only after every challenge post succeeded. If one throws, the order keeps its
        // previous status.
        order.Status = AcmeOrderStatus.Processing;
        order.ErrorMessage = null;
        order.UpdatedAt = DateTime.UtcNow;
        await _certs.UpdateOrderAsync(order, ct);
    }

    /// <summary>
    /// Moves the order one step: a ready order is finalized, a valid one is downloaded and stored
    /// on the certificate. Returns true once the certificate has been issued and saved.
    /// </summary>
    public async Task<bool> PollOrderAsync(AcmeOrder order, PublicCertificate cert, AcmeAccount account, CancellationToken ct = default)
    {
        // A completed order's certificate is already stored.
        if (order.Status == AcmeOrderStatus.Completed) return true;
        if (order.OrderUrl is null)
            throw new AcmeException($"Order {order.Id} has no order URL.");

        using var key = AccountKey(account);
        var session = await OpenSessionAsync(account.DirectoryUrl, key, account.AccountUrl, ct);

        // POST-as-GET of the order to learn its current status.
        using var response = await session.PostAsync(order.OrderUrl, null, ct);
        var body = await ReadJsonAsync(response, ct);
        var status = body.GetProperty("status").GetString();

        // A fresh key is created for each finalize. The CSR and the protected key are written to
        // the order before finalizing, so a later poll that finds the order valid can still build
        // the PFX.
        if (status == "ready")
        {
            var (csrDer, keyPem) = BuildCsr(cert);
            order.CsrPem = PemEncoding.WriteString("CERTIFICATE REQUEST", csrDer);
            order.EncryptedPrivateKeyPem = _protector.Protect(keyPem);
            // FinalizeUrl was taken from the newOrder response in CreateOrderAsync.
            using var finalized = await session.PostAsync(order.FinalizeUrl!, new JsonObject { ["csr"] = Base64Url(csrDer) }, ct);
            body = await ReadJsonAsync(finalized, ct);
            // The status is replaced with the finalize answer, so a CA that issues at once falls
            // straight into the valid branch in the same call.
            status = body.GetProperty("status").GetString();
            order.Status = AcmeOrderStatus.Processing;
            cert.Status = PublicCertificateStatus.Processing;
        }

        // Any status other than valid and invalid falls to the default branch.
        switch (status)
        {
            case "valid":
                order.CertificateUrl = body.GetProperty("certificate").GetString();
                await StoreCertificateAsync(session, order, cert, ct);
                // DNS records are removed only after the certificate has been stored, so an
                // exception while storing leaves them published.
                await RemovePublishedRecordsAsync(order, cert, ct);
                order.Status = AcmeOrderStatus.Completed;
                order.CompletedAt = DateTime.UtcNow;
                order.UpdatedAt = DateTime.UtcNow;
                // The order is saved before the certificate, since both were changed by
                // StoreCertificateAsync.
                await _certs.UpdateOrderAsync(order, ct);
                await _certs.UpdateAsync(cert, ct);
                return true;

            case "invalid":
                order.Status = AcmeOrderStatus.Invalid;
                // The reason is fetched before DNS clean-up and saved with the order.
                order.ErrorMessage = await DescribeFailureAsync(session, order, body, ct);
                order.UpdatedAt = DateTime.UtcNow;
                // Runs before the order update, so the cleared DnsAutoPublishedDomainsJson is
                // persisted in the same save.
                await RemovePublishedRecordsAsync(order, cert, ct);
                await _certs.UpdateOrderAsync(order, ct);
                // A renewal that fails leaves the certificate it already has in place.
                if (string.IsNullOrEmpty(cert.Thumbprint))
                {
                    cert.Status = PublicCertificateStatus.Failed;
                    cert.UpdatedAt = DateTime.UtcNow;
                    await _certs.UpdateAsync(cert, ct);
                }
                _logger.LogWarning("ACME order {OrderId} for {CommonName} is invalid: {Error}", order.Id, cert.CommonName, order.ErrorMessage);
                return false;

            default:
                // pending or processing: the CA is still validating or issuing.
                order.UpdatedAt = DateTime.UtcNow;
                await _certs.UpdateOrderAsync(order, ct);
                // The certificate is saved here only when it was just moved to Processing, for
                // example by the finalize step above.
                if (cert.Status == PublicCertificateStatus.Processing)
                    await _certs.UpdateAsync(cert, ct);
                return false;
        }
    }

    // ── Issuance helpers ──────────────────────────────────────────────────────

    private async Task StoreCertificateAsync(AcmeSession session, AcmeOrder order, PublicCertificate cert, CancellationToken ct)
    {
        // The key is written during the finalize step, so an order that turned valid without this
        // service finalizing it cannot be completed.
        if (order.EncryptedPrivateKeyPem is null)
            throw new AcmeException($"Order {order.Id} is valid but its private key was not kept; place a new order.");

        // The Accept header asks for the PEM chain, which lists the leaf first and then the
        // issuers.
        using var download = await session.PostAsync(order.CertificateUrl!, null, ct, "application/pem-certificate-chain");
        var chainPem = await download.Content.ReadAsStringAsync(ct);

        var chain = new X509Certificate2Collection();
        // Every certificate in the PEM text is imported, so chain[0] is the leaf and the rest are
        // intermediates.
        chain.ImportFromPem(chainPem);
        if (chain.Count == 0)
            throw new AcmeException("The ACME server returned no certificate.");
        var leaf = chain[0];

        var keyPem = _protector.Unprotect(order.EncryptedPrivateKeyPem);
        // The leaf is rebuilt from its PEM together with the order's private key, so the PFX holds
        // a certificate that carries its key.
        using var leafWithKey = X509Certificate2.CreateFromPem(leaf.ExportCertificatePem(), keyPem);
        var bundle = new X509Certificate2Collection(leafWithKey);
        for (var i = 1; i < chain.Count; i++) bundle.Add(chain[i]);
        // The PFX holds the leaf with its key, followed by the intermediates, and is exported with
        // an empty password; protection comes only from the base64 text being protected below.
        var pfx = bundle.Export(X509ContentType.Pkcs12, string.Empty)!;

        cert.Thumbprint = leaf.Thumbprint;
        cert.SerialNumber = leaf.SerialNumber;
        cert.IssuingCa = leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
        // The stored chain is normalized to end in exactly one newline.
        cert.CertificatePem = chainPem.Trim() + "\n";
        cert.NotBefore = leaf.NotBefore.ToUniversalTime();
        cert.NotAfter = leaf.NotAfter.ToUniversalTime();
        cert.EncryptedPfxBase64 = _protector.Protect(Convert.ToBase64String(pfx));
        cert.Status = PublicCertificateStatus.Valid;
        cert.LastRenewedAt = DateTime.UtcNow;
        cert.UpdatedAt = DateTime.UtcNow;
        // The key now lives only inside the protected PFX.
        order.EncryptedPrivateKeyPem = null;
    }

    private static (byte[] CsrDer, string KeyPem) BuildCsr(PublicCertificate cert)
    {
        // The same normalization as CreateOrderAsync. If every name is blank, names[0] throws.
        var names = new[] { cert.CommonName }.Concat(cert.SubjectAlternativeNames)
            .Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim().ToLowerInvariant()).Distinct().ToList();
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names) san.AddDnsName(name);
        // The subject CN is the first normalized name: the common name when it is not blank,
        // otherwise the first SAN.
        var subject = new X500DistinguishedName("CN=" + names[0]);

        // RSA keys are 2048 bits unless Rsa4096 is chosen, and are signed with SHA-256 and PKCS#1
        // v1.5.
        if (cert.CertKeyAlgorithm is KeyAlgorithm.Rsa2048 or KeyAlgorithm.Rsa4096)
        {
            using var rsa = RSA.Create(cert.CertKeyAlgorithm == KeyAlgorithm.Rsa4096 ? 4096 : 2048);
            var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(san.Build());
            return (request.CreateSigningRequest(), rsa.ExportPkcs8PrivateKeyPem());
        }

        // Every other algorithm value gets an EC key: P-384 with SHA-384 for EcdsaP384, otherwise
        // P-256 with SHA-256.
        var p384 = cert.CertKeyAlgorithm == KeyAlgorithm.EcdsaP384;
        using var ec = ECDsa.Create(p384 ? ECCurve.NamedCurves.nistP384 : ECCurve.NamedCurves.nistP256);
        var ecRequest = new CertificateRequest(subject, ec, p384 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256);
        ecRequest.CertificateExtensions.Add(san.Build());
        return (ecRequest.CreateSigningRequest(), ec.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>The CA's reason for an invalid order: the first failed challenge's error, else the order's own.</summary>
    private static async Task<string> DescribeFailureAsync(AcmeSession session, AcmeOrder order, JsonElement orderBody, CancellationToken ct)
    {
        // Each stored authorization is fetched again, and the first challenge that carries an
        // error gives the message, prefixed with its domain.
        foreach (var authz in ParseArray(order.AuthorizationsJson))
        {
            if (authz["url"]?.GetValue<string>() is not { } url) continue;
            try
            {
                using var response = await session.PostAsync(url, null, ct);
                var body = await ReadJsonAsync(response, ct);
                foreach (var challenge in body.GetProperty("challenges").EnumerateArray())
                {
                    if (challenge.TryGetProperty("error", out var error))
                        return $"{authz["domain"]}: {ProblemText(error)}";
                }
            }
            catch (AcmeException)
            {
                // Fall through to the order's own error.
            }
        }
        // Used when no challenge carries an error. The order's own problem is tried first, then a
        // fixed text.
        return orderBody.TryGetProperty("error", out var orderError) ? ProblemText(orderError) : "The ACME server marked the order invalid.";
    }

    private async Task RemovePublishedRecordsAsync(AcmeOrder order, PublicCertificate cert, CancellationToken ct)
    {
        // Does nothing unless this service published records and the certificate still names a
        // provider.
        if (order.DnsAutoPublishedDomainsJson is null || cert.DnsProviderId is not { } providerId) return;
        try
        {
            var provider = await DnsProviderAsync(providerId, ct);
            // Records are matched by domain, so a wildcard and its base name sharing one domain
            // both have their TXT values removed.
            var published = ParseArray(order.DnsAutoPublishedDomainsJson).Select(d => d!.GetValue<string>()).ToHashSet();
            foreach (var record in ParseArray(order.DnsChallengeRecordsJson))
            {
                var domain = record!["domain"]!.GetValue<string>();
                if (published.Contains(domain))
                    await provider.RemoveChallengeAsync(domain, record["value"]!.GetValue<string>(), ct);
            }
            // Cleared only when every removal succeeded; on failure the list stays on the order.
            order.DnsAutoPublishedDomainsJson = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A stale _acme-challenge TXT record is harmless; clean-up never fails the order.
            _logger.LogWarning(ex, "Could not remove the DNS-01 records of ACME order {OrderId}.", order.Id);
        }
    }

    private async Task<IDnsProvider> DnsProviderAsync(Guid providerId, CancellationToken ct)
    {
        var record = await _dnsProviders.GetByIdAsync(providerId, ct)
            ?? throw new AcmeException($"DNS provider {providerId} no longer exists.");
        // The stored type name is parsed case-insensitively.
        if (!Enum.TryParse<DnsProviderType>(record.ProviderType, true, out var type))
            throw new AcmeException($"DNS provider '{record.Name}' has an unknown type '{record.ProviderType}'.");

        var settings = new DnsProviderSettings
        {
            ProviderType = type,
            CloudflareApiToken = Unprotect(record.CloudflareApiToken),
            CloudflareAccountId = record.CloudflareAccountId,
            CloudflareZoneId = record.CloudflareZoneId,
            Route53AccessKeyId = record.Route53AccessKeyId,
            Route53SecretAccessKey = Unprotect(record.Route53SecretAccessKey),
            Route53Region = record.Route53Region ?? "us-east-1",
            Route53HostedZoneId = record.Route53HostedZoneId,
            AzureTenantId = record.AzureTenantId,
            AzureClientId = record.AzureClientId,
            AzureClientSecret = Unprotect(record.AzureClientSecret),
            AzureSubscriptionId = record.AzureSubscriptionId,
            AzureResourceGroup = record.AzureResourceGroup,
            AzureZoneName = record.AzureZoneName,
        };
        // The factory returns null for the None type, which becomes an error here.
        return _dnsFactory.GetProviderFromSettings(settings)
            ?? throw new AcmeException($"DNS provider '{record.Name}' is of type None and cannot publish records.");
    }

    /// <summary>
    /// Null and empty values are passed through without calling the encryptor.
    /// </summary>
    private string? Unprotect(string? value) => string.IsNullOrEmpty(value) ? value : _encryptor.Unprotect(value);

    /// <summary>
    /// The caller owns the returned key and disposes it.
    /// </summary>
    private ECDsa AccountKey(AcmeAccount account)
    {
        if (account.AccountUrl is null || account.EncryptedAccountKeyPem is null)
            throw new AcmeException($"ACME account '{account.Name}' is not registered yet.");
        return LoadEcKey(_protector.Unprotect(account.EncryptedAccountKeyPem));
    }

    private static ECDsa LoadEcKey(string pem)
    {
        // The curve is not fixed here; it comes from the imported PEM.
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    // ── JWS / protocol ────────────────────────────────────────────────────────

    private async Task<AcmeSession> OpenSessionAsync(string directoryUrl, ECDsa key, string? kid, CancellationToken ct)
    {
        // Every call creates a named client, so the handler configuration for this name applies to
        // both the directory and the CA requests.
        var http = _httpClients.CreateClient(nameof(AcmeService));
        AcmeDirectory directory;
        try
        {
            using var response = await http.GetAsync(directoryUrl, ct);
            // Only network failures are wrapped by the catch below; this AcmeException and the
            // empty-directory one pass through unchanged.
            if (!response.IsSuccessStatusCode)
                throw new AcmeException($"The ACME directory {directoryUrl} answered {(int)response.StatusCode}.");
            directory = await response.Content.ReadFromJsonAsync<AcmeDirectory>(Json, ct)
                ?? throw new AcmeException($"The ACME directory {directoryUrl} is empty.");
        }
        catch (HttpRequestException ex)
        {
            throw new AcmeException($"The ACME directory {directoryUrl} could not be reached: {ex.Message}", ex);
        }
        // A new session starts with no nonce, so its first PostAsync fetches one.
        return new AcmeSession(http, directory, key, kid);
    }

    private static JsonObject ExternalAccountBinding(AcmeSession session, string eabKid, byte[] hmacKey, string url)
    {
        // The EAB header carries no nonce. Its payload is the account JWK, and it is signed with
        // the HMAC key, not the account key.
        var header = new JsonObject { ["alg"] = "HS256", ["kid"] = eabKid, ["url"] = url };
        var protectedB64 = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString()));
        var payloadB64 = Base64Url(Encoding.UTF8.GetBytes(session.Jwk.ToJsonString()));
        var signature = HMACSHA256.HashData(hmacKey, Encoding.ASCII.GetBytes(protectedB64 + "." + payloadB64));
        return new JsonObject { ["protected"] = protectedB64, ["payload"] = payloadB64, ["signature"] = Base64Url(signature) };
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The root is cloned because the JsonDocument is disposed when the method returns.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Null, empty or non-array JSON all give an empty array, so callers' loops simply do nothing.
    /// </summary>
    private static JsonArray ParseArray(string? json) =>
        string.IsNullOrEmpty(json) ? [] : JsonNode.Parse(json) as JsonArray ?? [];

    private static string ProblemText(JsonElement problem)
    {
        var type = problem.TryGetProperty("type", out var t) ? t.GetString() : null;
        var detail = problem.TryGetProperty("detail", out var d) ? d.GetString() : null;
        // Strips the ACME error prefix and joins the parts with ": ". For example, type
        // "urn:ietf:params:acme:error:badNonce" with detail "stale" gives "badNonce: stale", which
        // is the prefix PostAsync checks. With neither part present the result is "".
        return string.Join(": ", new[] { type?.Replace("urn:ietf:params:acme:error:", ""), detail }.Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>
    /// Standard base64 turned into unpadded base64url. For example, bytes FB FF give "+/8=", which
    /// becomes "-_8".
    /// </summary>
    internal static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        // Restores the padding the base64url text dropped. A 6-character input gets (4 - 2) % 4 =
        // 2 "=" signs; an 8-character input gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>One conversation with a CA: its directory, the account key and the current nonce.</summary>
    private sealed class AcmeSession
    {
        private readonly HttpClient _http;
        private readonly ECDsa _key;
        private readonly string? _kid;
        /// <summary>
        /// Holds the next unused nonce, taken from the latest Replay-Nonce header, or null when a
        /// new one must be fetched.
        /// </summary>
        private string? _nonce;

        public AcmeSession(HttpClient http, AcmeDirectory directory, ECDsa key, string? kid)
        {
            _http = http;
            Directory = directory;
            _key = key;
            _kid = kid;
            // Only the public part is exported. The JWK always states P-256, matching the ES256
            // header PostAsync signs with.
            var p = key.ExportParameters(false);
            Jwk = new JsonObject
            {
                ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Base64Url(p.Q.X!), ["y"] = Base64Url(p.Q.Y!),
            };
            // RFC 7638: the members in lexicographic order, no whitespace.
            JwkThumbprint = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(Jwk.ToJsonString())));
        }

        public AcmeDirectory Directory { get; }
        public JsonObject Jwk { get; }
        public string JwkThumbprint { get; }

        /// <summary>
        /// POSTs a JWS (payload null = POST-as-GET) and returns the successful response; a problem
        /// document becomes an AcmeException, after one retry on badNonce.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync(string url, JsonNode? payload, CancellationToken ct, string? accept = null)
        {
            // The loop runs at most twice: attempt 0, plus one retry after a badNonce refusal.
            for (var attempt = 0; ; attempt++)
            {
                // The nonce left by the previous response is used when there is one; otherwise a
                // new one comes from the newNonce endpoint.
                _nonce ??= await NewNonceAsync(ct);
                var header = new JsonObject { ["alg"] = "ES256", ["nonce"] = _nonce, ["url"] = url };
                // A registered account is named by its URL in kid; only before registration is the
                // full JWK embedded.
                if (_kid is not null) header["kid"] = _kid;
                else header["jwk"] = Jwk.DeepClone();
                // The nonce is cleared as soon as it is placed in the header, so it is never sent
                // twice. If the response carries no new one, the next call fetches a fresh nonce.
                _nonce = null;

                var protectedB64 = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString()));
                // A null payload becomes the empty string, which is how POST-as-GET is expressed.
                var payloadB64 = payload is null ? "" : Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
                // ECDsa.SignData produces the fixed-length r||s signature form that ES256 in a JWS
                // expects.
                var signature = _key.SignData(Encoding.ASCII.GetBytes(protectedB64 + "." + payloadB64), HashAlgorithmName.SHA256);
                var jws = new JsonObject { ["protected"] = protectedB64, ["payload"] = payloadB64, ["signature"] = Base64Url(signature) };

                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(jws.ToJsonString(), Encoding.UTF8),
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
                if (accept is not null) request.Headers.Accept.ParseAdd(accept);

                HttpResponseMessage response;
                try { response = await _http.SendAsync(request, ct); }
                catch (HttpRequestException ex) { throw new AcmeException($"The ACME server could not be reached at {url}: {ex.Message}", ex); }

                // A nonce is kept from failed responses too, so the badNonce retry signs with the
                // nonce that came back with the refusal.
                if (response.Headers.TryGetValues("Replay-Nonce", out var nonces))
                    _nonce = nonces.FirstOrDefault();
                // The successful response is returned undisposed; each caller disposes it with
                // using.
                if (response.IsSuccessStatusCode)
                    return response;

                var text = await response.Content.ReadAsStringAsync(ct);
                var status = (int)response.StatusCode;
                // A failed response is read and disposed here, before deciding between retry and
                // throw.
                response.Dispose();
                string problem;
                // A body that is not JSON is reported as raw text.
                try { problem = ProblemText(JsonDocument.Parse(text).RootElement); }
                catch (JsonException) { problem = text; }
                // Only the first refusal starting with badNonce is retried; a second one, or any
                // other problem, throws.
                if (attempt == 0 && problem.StartsWith("badNonce", StringComparison.Ordinal))
                    continue;
                throw new AcmeException($"ACME request to {url} failed ({status}): {problem}");
            }
        }

        private async Task<string> NewNonceAsync(CancellationToken ct)
        {
            try
            {
                // A HEAD request to the newNonce URL from the directory; the nonce is read from
                // its Replay-Nonce header.
                using var response = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Head, Directory.NewNonce), ct);
                return response.Headers.TryGetValues("Replay-Nonce", out var values) && values.FirstOrDefault() is { } nonce
                    ? nonce
                    : throw new AcmeException("The ACME server returned no nonce.");
            }
            catch (HttpRequestException ex)
            {
                throw new AcmeException($"The ACME server could not be reached for a nonce: {ex.Message}", ex);
            }
        }
    }
}
