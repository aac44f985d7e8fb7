/*
 * Minimal-API handlers for public certificates. They export the stored key material as a
 * password-protected PKCS#12 file, drive ACME orders (trigger challenges, poll, start a renewal),
 * edit renewal settings, and delete a certificate only when no deployment target references it.
 * Every handler first loads the certificate by id and returns 404 when it is absent. The ACME
 * handlers then resolve an account and hand the work to AcmeService, and they turn only an
 * AcmeException into a 502 problem response. The export path depends on the Data Protection
 * purpose string being the same one used when the PFX was protected.
 */
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    // ── Public Certificates ──────────────────────────────────────────────────

    private static async Task<IResult> ExportPfx(Guid id, ExportPfxRequest body, IPublicCertificateRepository repo,
        IAuditRepository audit, HttpContext http, ILogger<Program> logger, CancellationToken ct)
    {
        // A null or empty password gets a 400, so a key is never handed out without a password; a
        // 7-character password such as "abc1234" fails the next check, while 8 characters pass.
        if (string.IsNullOrEmpty(body.Password)) return Results.Problem("A PFX export must be protected with a password.", statusCode: 400, title: "Password required");
        if (body.Password.Length < 8) return Results.Problem("Use at least 8 characters for the PFX password.", statusCode: 400, title: "Password too short");

        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();
        // A stored value that is only whitespace is treated as no key at all and gets a 422, not a
        // decryption failure.
        if (string.IsNullOrWhiteSpace(cert.EncryptedPfxBase64))
            return Results.Problem(
                "This certificate has no stored PFX, so it cannot be exported. Only ACME/public certificates issued by this server carry a private key; internal CSR-issued certificates never leave the requesting host.",
                statusCode: 422, title: "No private key stored");

        byte[] exported;
        try
        {
            // Unprotect + re-export produces the standard PFX (certificate + key). The Data Protection
            // app ID is fixed so keys unprotect across restarts.
            var protector = http.RequestServices.GetRequiredService<IDataProtectionProvider>()
                .CreateProtector("Syvanex.TeldaBex.Acme.Keys");
            // The unprotected payload is itself a Base64 string of the PFX bytes, which is why it
            // is decoded before loading; a key ring without the matching key throws here and ends
            // up in the catch below.
            var pfxBytes = protector.Unprotect(cert.EncryptedPfxBase64);
            // The inner PFX is opened with an empty password. Exportable lets the private key be
            // written out again, and EphemeralKeySet keeps that key in memory rather than
            // persisting it to a key store.
            var collection = X509CertificateLoader.LoadPkcs12Collection(
                Convert.FromBase64String(pfxBytes), string.Empty,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
            try
            {
                exported = Pkcs12Protection.Export(collection, body.Password);
            }
            finally
            {
                foreach (var loaded in collection) loaded.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Only the id and common name are logged, never the caller's password.
            logger.LogError(ex, "PFX export failed for public certificate {Id} ({CommonName}).", cert.Id, cert.CommonName);
            return Results.Problem("The stored PFX could not be decrypted or re-exported. If the Data Protection key ring changed since issuance, renew the certificate and retry.",
                statusCode: 500, title: "Export failed");
        }

        // The audit entry is written only after a successful export, so failed attempts return
        // earlier without one. A caller whose identity has no name is recorded as "admin".
        await audit.AddAsync(new AuditLogEntry
        {
            EventType = "PublicCertificate.PfxExported",
            ActorIdentity = http.User.Identity?.Name ?? "admin",
            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            ResourceId = cert.Id,
            ResourceType = "PublicCertificate",
            Description = $"PFX (including private key) exported for '{cert.CommonName}'."
        }, ct);

        // Invalid filename characters depend on the platform. On Windows, "*.example.com" splits
        // at '*' and becomes "_.example.com", while on Linux '*' is allowed and survives.
        var safeName = string.Join("_", cert.CommonName.Split(Path.GetInvalidFileNameChars()));
        return Results.File(exported, "application/x-pkcs12", $"{safeName}.pfx");
    }

    private static async Task<IResult> AcknowledgeAcmeChallenge(Guid id, IPublicCertificateRepository repo,
        IAcmeAccountRepository accountRepo, AcmeService acme, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        var order = await repo.GetLatestOrderAsync(id, ct);
        if (order is null) return Results.Problem(statusCode: 400, title: "No active order found");
        // An order whose account id is the empty Guid is rejected before any account lookup.
        if (order.AcmeAccountId == Guid.Empty) return Results.Problem(statusCode: 400, title: "Order has no ACME account");

        var account = await accountRepo.GetByIdAsync(order.AcmeAccountId, ct);
        if (account is null) return Results.NotFound();

        try
        {
            await acme.TriggerChallengesAsync(order, account, ct);
            // The response reports the order's id, status and challenge type as they stand after
            // the trigger call returns.
            return Results.Ok(new { order.Id, order.Status, order.ChallengeType });
        }
        catch (AcmeException ex)
        {
            // Only AcmeException is mapped to 502; any other exception propagates to the host.
            return Results.Problem(ex.Message, statusCode: 502, title: "Challenge trigger failed");
        }
    }

    private static async Task<IResult> PollPublicCertOrder(Guid id, IPublicCertificateRepository repo,
        IAcmeAccountRepository accountRepo, AcmeService acme, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        var order = await repo.GetLatestOrderAsync(id, ct);
        if (order is null) return Results.Problem(statusCode: 400, title: "No active order found");

        var account = await accountRepo.GetByIdAsync(order.AcmeAccountId, ct);
        if (account is null) return Results.NotFound();

        try
        {
            var issued = await acme.PollOrderAsync(order, cert, account, ct);
            // The certificate is read again because polling may have saved issuance results. If it
            // was deleted in the meantime, the response carries a null cert.
            var updated = await repo.GetByIdAsync(id, ct);
            return Results.Ok(new { issued, cert = updated is null ? null : MapPublicCertSummary(updated) });
        }
        catch (AcmeException ex)
        {
            return Results.Problem(ex.Message, statusCode: 502, title: "Poll failed");
        }
    }

    private static async Task<IResult> RenewPublicCert(Guid id, IPublicCertificateRepository repo,
        IAcmeAccountRepository accountRepo, AcmeService acme, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        // Renewal uses the account stored on the certificate itself, not the one on its latest
        // order.
        if (cert.AcmeAccountId is null) return Results.Problem(statusCode: 400, title: "No ACME account");
        var account = await accountRepo.GetByIdAsync(cert.AcmeAccountId.Value, ct);
        if (account is null) return Results.NotFound();

        try
        {
            // This only creates the new order; challenges and issuance still go through the
            // acknowledge and poll handlers above.
            var order = await acme.CreateOrderAsync(cert, account, ct);
            return Results.Ok(new { cert.Id, Order = MapOrderSummary(order) });
        }
        catch (AcmeException ex)
        {
            return Results.Problem(ex.Message, statusCode: 502, title: "Renewal failed");
        }
    }

    private static async Task<IResult> UpdatePublicCertSettings(Guid id, UpdatePublicCertSettingsRequest req,
        IPublicCertificateRepository repo, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();
        // The DNS provider is overwritten unconditionally, so a null in the request clears it.
        cert.DnsProviderId = req.DnsProviderId;
        // The clamp forces at least one day: 0 or -5 becomes 1, while 30 stays 30.
        cert.RenewalTriggerDays = Math.Max(1, req.RenewalTriggerDays);
        await repo.UpdateAsync(cert, ct);
        return Results.Ok(MapPublicCertDetail(cert));
    }

    // Removes a public certificate from management. Refuses while it is still referenced by one or
    // more deployment targets (which would otherwise be left pointing at a certificate that no
    // longer exists) — the operator must reassign or delete the targets first.
    private static async Task<IResult> DeletePublicCert(Guid id, IPublicCertificateRepository repo,
        IDeploymentTargetRepository targetRepo, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        var attached = await targetRepo.GetByPublicCertAsync(id, ct);
        if (attached.Count > 0)
        {
            // Only the first ten target names are listed. With 13 targets the message shows ten
            // quoted names followed by ", and 3 more".
            var names = string.Join(", ", attached.Select(t => $"'{t.Name}'").Take(10));
            if (attached.Count > 10) names += $", and {attached.Count - 10} more";
            return Results.Problem(
                $"This certificate is still used by {attached.Count} deployment target(s): {names}. " +
                "Edit each target to select a different certificate (or delete the target), then delete this certificate.",
                statusCode: 409, title: "Certificate is in use");
        }

        // Deletion runs only after the reference check finds no targets.
        await repo.DeleteAsync(cert, ct);
        return Results.NoContent();
    }
}
