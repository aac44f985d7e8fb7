/*
 * Maps the portal's back-end routes onto the given route group: finishing a user's pending CSR,
 * building PFX files, ACME account and DNS provider credential management under a "/connections"
 * subgroup, and reading public certificates. Each handler gets its repositories, the field
 * encryptor, the CA engine or the ACME service from dependency injection. It loads a record,
 * validates the request, changes the record and saves it through the repository, then answers with
 * an anonymous object or a mapping helper's output rather than the stored entity. Secrets are
 * encrypted with IFieldEncryptor before they are saved and are decrypted only where they are used:
 * CSR completion and the DNS connection test.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.Infrastructure;
namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// Extension method that registers every route and then returns the same group so the caller
    /// can keep chaining.
    /// </summary>
    public static RouteGroupBuilder MapAppsBffEndpoints(this RouteGroupBuilder group)
    {
        // Routes mapped on this subgroup get the "/connections" prefix on top of the parent
        // group's prefix.
        var connections = group.MapGroup("/connections");

        group.MapPost("/csrs/{id:guid}/complete",
            async (
                Guid id,
                CompleteCsrRequest req,
                IPortalCsrRepository repo,
                IFieldEncryptor enc,
                ICaEngine caEngine,
                HttpContext ctx,
                CancellationToken ct) =>
            {
                // Falls back to an empty string so the ownership comparison below never has to
                // handle a null name.
                var username = ctx.User.Identity?.Name ?? string.Empty;
                var csr = await repo.GetByIdAsync(id, ct);
                // The checks run in this order: existence (404), then ownership (403), then status
                // (400). A caller who does not own the request learns nothing about its state.
                if (csr is null) return Results.NotFound();
                if (csr.OwnerUsername != username) return Results.Forbid();
                // Only Pending requests go on. Completed and Abandoned both get the same 400,
                // which also makes a second completion attempt fail.
                if (csr.Status != PortalCsrStatus.Pending)
                    return Results.Problem("This request has already been completed or abandoned.", statusCode: 400);

                // An overdue pending request is abandoned on the spot and its private key discarded.
                if (csr.ExpiresAt is { } expiresAt && expiresAt <= DateTime.UtcNow)
                {
                    // The status change and key discard are saved before the 400 is returned, so
                    // the abandonment holds even though the call fails. A null ExpiresAt skips
                    // this block, so such a request never expires here.
                    csr.Status = PortalCsrStatus.Abandoned;
                    csr.DiscardPrivateKey();
                    await repo.UpdateAsync(csr, ct);
                    return Results.Problem(
                        "This request expired after 7 days and its private key was deleted. " +
                        "Create a new CSR and submit that one to your CA.", statusCode: 400);
                }

                // Blank or whitespace-only uploads are rejected before any decryption or parsing.
                if (string.IsNullOrWhiteSpace(req.CertificatePem))
                    return Results.Problem("Certificate PEM is required.", statusCode: 400);

                // This is a substring check only; real parsing happens per block further down.
                if (!req.CertificatePem.Contains("-----BEGIN") || !req.CertificatePem.Contains("CERTIFICATE"))
                    return Results.Problem("Does not appear to be a valid PEM certificate.", statusCode: 400);

                // Decryption happens before any state change, so a failure throws and leaves the
                // request Pending and retryable.
                var privateKeyPem = enc.Unprotect(csr.EncryptedPrivateKeyBase64)
                    ?? throw new InvalidOperationException("Failed to decrypt stored private key.");

                // The leaf is the first uploaded certificate that is not a CA; failing that,
                // the first uploaded certificate, or the upload as a whole.
                var uploadedCerts = Regex.Matches(req.CertificatePem, "-----BEGIN CERTIFICATE-----[\\s\\S]*?-----END CERTIFICATE-----")
                    .Select(m => m.Value.Trim())
                    .ToList();
                // For example, an upload of [intermediate, leaf] gives leafPem = leaf, because the
                // intermediate's basic constraints mark it as a CA.
                var leafPem = uploadedCerts.FirstOrDefault(pem =>
                    {
                        try
                        {
                            // Each candidate certificate is disposed right after inspection; only
                            // its PEM text is kept.
                            using var cert = X509Certificate2.CreateFromPem(pem);
                            var basicConstraints = cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
                            // A certificate with no basic constraints extension at all counts as a
                            // leaf.
                            return basicConstraints is null || !basicConstraints.CertificateAuthority;
                        }
                        catch
                        {
                            // Blocks that fail to parse are skipped rather than failing the whole
                            // request.
                            return false;
                        }
                    })
                    ?? (uploadedCerts.Count > 0 ? uploadedCerts[0] : req.CertificatePem.Trim());

                string fullChainPem;
                // If the engine throws for any reason, the chain falls back to the leaf alone,
                // which is a count of 1 in the comparison below.
                try { fullChainPem = (await caEngine.BuildChainPemAsync(leafPem, ct)).Trim(); }
                catch { fullChainPem = leafPem; }

                // Prefer whichever chain came out longer — the engine's, or the uploaded certificates ordered from the leaf.
                var certChain = Regex.Matches(fullChainPem, "-----BEGIN CERTIFICATE-----[\\s\\S]*?-----END CERTIFICATE-----")
                    .Select(m => m.Value.Trim())
                    .ToList();
                var uploadedChain = UploadedChain.Order(leafPem, uploadedCerts);
                // The comparison is strict, so on a tie the engine's chain wins. Example: the
                // engine fails (1 cert) and the upload orders into leaf, intermediate, root (3
                // certs), so the uploaded chain is used.
                if (uploadedChain.Count > certChain.Count)
                {
                    certChain = uploadedChain;
                    fullChainPem = string.Join("\n", uploadedChain);
                }

                // Everything after the first element counts as the issuer chain. With a single
                // certificate this is null, which becomes an empty string in the response.
                var issuerChainPem = certChain.Count > 1 ? string.Join("\n", certChain.Skip(1)) : null;

                // The request is marked Completed and its stored key discarded before responding.
                // This response is the only place the decrypted key is handed out, and a repeat
                // call is rejected by the Pending check.
                csr.Status = PortalCsrStatus.Completed;
                csr.DiscardPrivateKey();
                await repo.UpdateAsync(csr, ct);

                // combinedPem is the key, a newline, the full chain and a trailing newline, giving
                // one key-plus-chain PEM bundle.
                return Results.Ok(new
                {
                    privateKeyPem = privateKeyPem.Trim(),
                    certPem = leafPem,
                    fullChainPem,
                    issuerChainPem = issuerChainPem ?? string.Empty,
                    combinedPem = privateKeyPem.Trim() + "\n" + fullChainPem + "\n",
                });
            })
            .RequireRateLimiting(PortalRateLimits.Write);

        group.MapPost("/csrs/{id:guid}/build-pfx",
            (BuildPfxRequest req, ICaEngine caEngine, HttpContext ctx) =>
            {
                // Certificate and key are mandatory; the chain is passed through as given and may
                // be null.
                if (string.IsNullOrWhiteSpace(req.CertPem) || string.IsNullOrWhiteSpace(req.KeyPem))
                {
                    return Results.Problem("Certificate and private key are required.", statusCode: 400);
                }

                byte[] pfxBytes;
                try
                {
                    // A missing password becomes an empty string before it reaches the engine.
                    pfxBytes = caEngine.ExportPfx(new PfxExportRequest
                    {
                        CertificatePem = req.CertPem.Trim(),
                        PrivateKeyPem = req.KeyPem.Trim(),
                        ChainPem = req.ChainPem,
                        Password = req.Password ?? string.Empty,
                        FriendlyName = "certificate"
                    });
                }
                catch (Exception ex)
                {
                    // Any export failure becomes a 400 whose text includes the exception message.
                    return Results.Problem("Could not build PFX: " + ex.Message, statusCode: 400);
                }

                // The response is sent as a download named certificate.pfx with the PKCS#12 media
                // type.
                ctx.Response.Headers.ContentDisposition = "attachment; filename=\"certificate.pfx\"";
                return Results.Bytes(pfxBytes, "application/x-pkcs12", "certificate.pfx");
            })
         .RequireRateLimiting(PortalRateLimits.Write);

        connections.MapGet("/list", async (IAcmeAccountRepository repo, CancellationToken ct) =>
        {
            var all = await repo.GetAllAsync(ct);
            // The projection leaves out the EAB HMAC key. HasEab is derived from the key
            // identifier alone, and IsRegistered is true whenever an account URL has been stored.
            var result = all.Select(a => new
            {
                a.Id, a.Name, a.ContactEmail, a.DirectoryUrl, a.IsStaging,
                a.AccountUrl, a.TermsOfServiceUrl,
                IsRegistered = a.AccountUrl is not null,
                a.IsActive, a.CreatedAt, a.UpdatedAt,
                Provider = DescribeAcmeProvider(a.DirectoryUrl),
                HasEab  = !string.IsNullOrEmpty(a.EabKid)
            });
            return Results.Ok(result);
        });

        connections.MapPost("", async (
            CreateAcmeAccountRequest req,
            IAcmeAccountRepository repo,
            AcmeService acme,
            CancellationToken ct) =>
        {
            string directoryUrl;
            bool isStaging;
            // Known provider names map to fixed directory URLs and a staging flag. "Custom" takes
            // the caller's URL and is never marked staging. Any other name returns a 400 that
            // echoes the name.
            switch (req.Provider)
            {
                case "LetsEncrypt":        directoryUrl = "https://acme-v02.api.letsencrypt.org/directory";          isStaging = false; break;
                case "LetsEncryptStaging": directoryUrl = "https://acme-staging-v02.api.letsencrypt.org/directory";  isStaging = true;  break;
                case "ZeroSsl":            directoryUrl = "https://acme.zerossl.com/v2/DV90";                       isStaging = false; break;
                case "GoogleTrustServices":        directoryUrl = "https://dv.acme-v02.api.pki.goog/directory";        isStaging = false; break;
                case "GoogleTrustServicesStaging": directoryUrl = "https://dv.acme-v02.test-api.pki.goog/directory";   isStaging = true;  break;
                case "Custom":
                    if (string.IsNullOrWhiteSpace(req.CustomDirectoryUrl))
                        return Results.BadRequest("customDirectoryUrl is required when provider is 'Custom'.");
                    directoryUrl = req.CustomDirectoryUrl; isStaging = false; break;
                default:
                    return Results.BadRequest($"Unknown provider '{req.Provider}'.");
            }

            // The pattern is checked first and then ANDed with the blank test. Only ZeroSSL and
            // the two Google Trust Services entries require EAB; Let's Encrypt and Custom accept
            // it when given.
            if (req.Provider is "ZeroSsl" or "GoogleTrustServices" or "GoogleTrustServicesStaging" && (string.IsNullOrWhiteSpace(req.EabKid) || string.IsNullOrWhiteSpace(req.EabHmacKey)))
                return Results.BadRequest($"{req.Provider} requires EAB credentials (eabKid + eabHmacKey) — generate them from the CA's own dashboard first.");

            // Blank EAB values are stored as null. The HMAC key is encrypted by AcmeService before
            // it is put on the entity.
            var account = new AcmeAccount
            {
                Name = req.Name, ContactEmail = req.Email,
                DirectoryUrl = directoryUrl, IsStaging = isStaging,
                EabKid = string.IsNullOrWhiteSpace(req.EabKid) ? null : req.EabKid,
                EncryptedEabHmacKeyBase64 = string.IsNullOrWhiteSpace(req.EabHmacKey)
                    ? null : acme.EncryptEabHmacKey(req.EabHmacKey)
            };
            // The account is saved before registration, so it exists even when registration fails
            // with a 502. It can then be registered later through the /register route.
            await repo.SaveAsync(account, ct);

            if (req.RegisterNow)
            {
                // Terms of service are always accepted on the caller's behalf. The returned
                // account replaces the local one so that AccountUrl reflects the registration.
                try { account = await acme.RegisterAccountAsync(account, acceptTos: true, ct); }
                catch (AcmeException ex) { return Results.Problem(ex.Message, statusCode: 502, title: "ACME registration failed"); }
            }

            return Results.Ok(new { account.Id, account.Name, account.AccountUrl, IsRegistered = account.AccountUrl is not null });
        });

        connections.MapPost("/{id:guid}/register", async (
            Guid id,
            IAcmeAccountRepository repo,
            AcmeService acme,
            CancellationToken ct) =>
        {
            var account = await repo.GetByIdAsync(id, ct);
            if (account is null) return Results.NotFound();
            // An account that already has a URL is reported as registered without contacting the
            // CA again, so repeated calls are harmless.
            if (account.AccountUrl is not null)
                return Results.Ok(new { account.Id, account.AccountUrl, IsRegistered = true });

            try
            {
                account = await acme.RegisterAccountAsync(account, acceptTos: true, ct);
                return Results.Ok(new { account.Id, account.AccountUrl, IsRegistered = true });
            }
            catch (AcmeException ex) { return Results.Problem(ex.Message, statusCode: 502, title: "ACME registration failed"); }
        });

        connections.MapPut("/{id:guid}/settings", async (
            Guid id,
            UpdateAcmeAccountRequest req,
            IAcmeAccountRepository repo,
            CancellationToken ct) =>
        {
            var account = await repo.GetByIdAsync(id, ct);
            if (account is null) return Results.NotFound();

            // Only the name and contact e-mail are editable; the directory stays as it was registered.
            account.Name = req.Name.Trim();
            account.ContactEmail = req.Email.Trim();
            // UpdatedAt is set here explicitly rather than by the repository call below.
            account.UpdatedAt = DateTime.UtcNow;

            await repo.UpdateAsync(account, ct);
            return Results.Ok(new {
                account.Id, account.Name, account.ContactEmail, account.DirectoryUrl, account.IsStaging,
                account.AccountUrl, account.TermsOfServiceUrl, IsRegistered = account.AccountUrl is not null,
                account.IsActive, account.CreatedAt, account.UpdatedAt
            });
        });

        connections.MapDelete("/{id:guid}", async (
            Guid id,
            IAcmeAccountRepository repo,
            IPublicCertificateRepository certRepo,
            CancellationToken ct) =>
        {
            var account = await repo.GetByIdAsync(id, ct);
            if (account is null) return Results.NotFound();
            // Deletion is soft: the account is only deactivated and timestamped, unlike DNS
            // providers, which are removed outright.
            account.IsActive = false;
            account.UpdatedAt = DateTime.UtcNow;
            await repo.UpdateAsync(account, ct);
            return Results.NoContent();
        });

        connections.MapGet("/dns-providers", async (
            IDnsProviderRepository repo, CancellationToken ct) =>
        {
            var all = await repo.GetAllAsync(ct);
            // Every record goes through MapDnsProviderRecord, the same projection used by the
            // single-record, create and update routes.
            var response = all.Select(MapDnsProviderRecord);
            return Results.Ok(response);
        });

        connections.MapGet("/dns-providers/{id:guid}", async (
            Guid id, IDnsProviderRepository repo, CancellationToken ct) =>
        {
            var record = await repo.GetByIdAsync(id, ct);
            return record is null ? Results.NotFound() : Results.Ok(MapDnsProviderRecord(record));
        });

        connections.MapPost("/dns-providers", async (
            CreateDnsProviderRequest req, IDnsProviderRepository repo, IFieldEncryptor enc, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.Problem(title: "Name is required", statusCode: 400);
            // The type is parsed case-insensitively only to validate it; the request's original
            // string is what gets stored.
            if (!Enum.TryParse<Syvanex.TeldaBex.Core.Services.Dns.DnsProviderType>(req.ProviderType, true, out _))
                return Results.Problem(
                    title: "Invalid provider type",
                    detail: "ProviderType must be one of: None, Cloudflare, Route53, AzureDns", statusCode: 400);

            // The three secret fields go through Protect before storage; all other fields are
            // stored as sent.
            var record = new DnsProviderRecord
            {
                Name = req.Name.Trim(),
                ProviderType = req.ProviderType,
                CloudflareApiToken = enc.Protect(req.CloudflareApiToken),
                CloudflareAccountId = req.CloudflareAccountId,
                CloudflareZoneId = req.CloudflareZoneId,
                Route53AccessKeyId = req.Route53AccessKeyId,
                Route53SecretAccessKey = enc.Protect(req.Route53SecretAccessKey),
                Route53Region = req.Route53Region,
                Route53HostedZoneId = req.Route53HostedZoneId,
                AzureTenantId = req.AzureTenantId,
                AzureClientId = req.AzureClientId,
                AzureClientSecret = enc.Protect(req.AzureClientSecret),
                AzureSubscriptionId = req.AzureSubscriptionId,
                AzureResourceGroup = req.AzureResourceGroup,
                AzureZoneName = req.AzureZoneName,
            };

            await repo.SaveAsync(record, ct);

            return Results.Ok(MapDnsProviderRecord(record));
        });

        connections.MapPut("/dns-providers/{id:guid}", async (
            Guid id, UpdateDnsProviderRecordRequest req, IDnsProviderRepository repo, IFieldEncryptor enc, CancellationToken ct) =>
        {
            var record = await repo.GetByIdAsync(id, ct);
            if (record is null) return Results.NotFound();
            // The type is validated again on update because it is stored as free text.
            if (!Enum.TryParse<Syvanex.TeldaBex.Core.Services.Dns.DnsProviderType>(req.ProviderType, true, out _))
                return Results.Problem(
                    title: "Invalid provider type",
                    detail: "ProviderType must be one of: None, Cloudflare, Route53, AzureDns", statusCode: 400);

            record.Name = req.Name.Trim();
            record.ProviderType = req.ProviderType;
            // Non-secret fields are overwritten unconditionally, so sending null clears them.
            record.CloudflareAccountId = req.CloudflareAccountId;
            record.CloudflareZoneId = req.CloudflareZoneId;
            record.Route53AccessKeyId = req.Route53AccessKeyId;
            record.Route53Region = req.Route53Region;
            record.Route53HostedZoneId = req.Route53HostedZoneId;
            record.AzureTenantId = req.AzureTenantId;
            record.AzureClientId = req.AzureClientId;
            record.AzureSubscriptionId = req.AzureSubscriptionId;
            record.AzureResourceGroup = req.AzureResourceGroup;
            record.AzureZoneName = req.AzureZoneName;
            // Secrets are left untouched when the request omits them or sends them blank (edit-form "blank means keep current").
            if (!string.IsNullOrWhiteSpace(req.CloudflareApiToken)) record.CloudflareApiToken = enc.Protect(req.CloudflareApiToken);
            if (!string.IsNullOrWhiteSpace(req.Route53SecretAccessKey)) record.Route53SecretAccessKey = enc.Protect(req.Route53SecretAccessKey);
            if (!string.IsNullOrWhiteSpace(req.AzureClientSecret)) record.AzureClientSecret = enc.Protect(req.AzureClientSecret);
            // The timestamp is set whether or not any secret changed.
            record.UpdatedAt = DateTime.UtcNow;

            await repo.UpdateAsync(record, ct);

            return Results.Ok(MapDnsProviderRecord(record));
        });

        connections.MapDelete("/dns-providers/{id:guid}", async (
            Guid id, IDnsProviderRepository repo, CancellationToken ct) =>
        {
            var record = await repo.GetByIdAsync(id, ct);
            if (record is null) return Results.NotFound();
            // This removes the record itself; there is no deactivation step as there is for ACME
            // accounts.
            await repo.DeleteAsync(record, ct);
            return Results.NoContent();
        });

        connections.MapPost("/dns-providers/{id:guid}/test", async (
            Guid id, IDnsProviderRepository repo, IFieldEncryptor enc, Syvanex.TeldaBex.Core.Services.Dns.DnsProviderFactory dnsFactory, CancellationToken ct) =>
        {
            var record = await repo.GetByIdAsync(id, ct);
            if (record is null) return Results.NotFound();

            // The stored string is parsed back into the enum because the settings object needs the
            // typed value. A record whose type no longer parses gets a 400.
            if (!Enum.TryParse<Syvanex.TeldaBex.Core.Services.Dns.DnsProviderType>(record.ProviderType, true, out var providerType))
                return Results.Problem(title: "Unknown provider type", statusCode: 400);

            // Secrets are decrypted only for the lifetime of this test. A missing Route 53 region
            // defaults to us-east-1.
            var settings = new Syvanex.TeldaBex.Core.Services.Dns.DnsProviderSettings
            {
                ProviderType = providerType,
                CloudflareApiToken = enc.Unprotect(record.CloudflareApiToken),
                CloudflareAccountId = record.CloudflareAccountId,
                CloudflareZoneId = record.CloudflareZoneId,
                Route53AccessKeyId = record.Route53AccessKeyId,
                Route53SecretAccessKey = enc.Unprotect(record.Route53SecretAccessKey),
                Route53Region = record.Route53Region ?? "us-east-1",
                Route53HostedZoneId = record.Route53HostedZoneId,
                AzureTenantId = record.AzureTenantId,
                AzureClientId = record.AzureClientId,
                AzureClientSecret = enc.Unprotect(record.AzureClientSecret),
                AzureSubscriptionId = record.AzureSubscriptionId,
                AzureResourceGroup = record.AzureResourceGroup,
                AzureZoneName = record.AzureZoneName,
            };

            var provider = dnsFactory.GetProviderFromSettings(settings);
            // The factory returns null for the None type, which is reported as a 400 instead of a
            // test result.
            if (provider is null)
                return Results.Problem(title: "Provider type is None — nothing to test.", statusCode: 400);

            // A failed connection still returns 200; the success flag and message in the body
            // carry the outcome.
            var (ok, msg) = await provider.TestConnectionAsync(ct);
            return Results.Ok(new { success = ok, message = msg });
        });

        // Certificate routes sit on the parent group, not under "/connections".
        group.MapGet("/certificates", async (IPublicCertificateRepository repo, CancellationToken ct) =>
        {
            var all = await repo.GetAllAsync(ct);
            var response = all.Select(MapPublicCertSummary);
            return Results.Ok(response);
        });

        group.MapGet("/certificates/{id:guid}", async (
            Guid id, IPublicCertificateRepository repo, CancellationToken ct) =>
        {
            var record = await repo.GetByIdAsync(id, ct);
            return record is null ? Results.NotFound() : Results.Ok(MapPublicCertDetail(record));
        });

        group.MapGet("/certificates/{id:guid}/download", async (
            Guid id, IPublicCertificateRepository repo, CancellationToken ct) =>
        {
            var record = await repo.GetByIdAsync(id, ct);
            // A record with no stored PEM gets the same 404 as a missing record.
            if (record is null || string.IsNullOrEmpty(record.CertificatePem)) return Results.NotFound();
            // The PEM is returned as text with the PEM file media type.
            return Results.Text(record.CertificatePem, "application/x-pem-file");
        });

        // Returning the group lets the caller keep chaining route registrations.
        return group;
    }
}
