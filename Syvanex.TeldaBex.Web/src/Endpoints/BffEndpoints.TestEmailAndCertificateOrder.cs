/*
 * Implements two endpoint handlers and the request and result shapes they use. SendTestEmail
 * checks the recipient, loads the stored mail settings, asks the factory for a sender and turns
 * the send result into a 200 or a 422. CreatePublicCertificate rejects an order, in this order,
 * when the license count is reached, when the account is missing or unregistered, or when a
 * wildcard is paired with HTTP-01. Only after those checks does it save a Pending certificate and
 * ask AcmeService for an order. Any exception from that call marks the saved record Failed and
 * returns 502.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Notifications;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    internal static async Task<IResult> SendTestEmail(
        MailTestRequest req,
        ISystemSettingsRepository repo,
        IEmailSenderFactory senderFactory,
        CancellationToken ct)
    {
        // A blank or whitespace-only address is rejected before the settings are loaded, so a
        // blank request causes no repository call.
        if (string.IsNullOrWhiteSpace(req.ToAddress))
            return Results.BadRequest(new { error = "A recipient email address is required." });

        var mailSettings = await repo.GetMailSettingsAsync(ct);
        // The factory yields no sender when it can't build one. Its out error is shown when
        // present, and the fixed text covers a null error.
        if (senderFactory.Create(mailSettings, out var error) is not { } sender)
            return Results.BadRequest(new { error = error ?? "Mail sending is disabled. Configure and save a provider first." });

        var result = await sender.SendAsync(
            req.ToAddress,
            "Syvanex TeldaBex — Mail Settings Test",
            "This is a test email from Syvanex TeldaBex confirming your mail settings are working correctly.",
            "<p>This is a test email from <strong>Syvanex TeldaBex</strong> confirming your mail settings are working correctly.</p>",
            ct);

        // A failed send comes back as a result rather than an exception and maps to 422 with the
        // provider's message. Exceptions thrown by SendAsync are not caught here.
        return result.Success
            ? Results.Ok(new { message = $"Test email sent successfully to {req.ToAddress}." })
            : Results.UnprocessableEntity(new { error = $"Send failed: {result.ErrorMessage}" });
    }

    internal static async Task<IResult> CreatePublicCertificate(
        CreatePublicCertRequest req,
        ILicenseService license,
        Syvanex.TeldaBex.Core.Licensing.ILicenseUsageService licenseUsage,
        CancellationToken ct,
        IAcmeAccountRepository accountRepo,
        IPublicCertificateRepository repo,
        AcmeService acme,
        ILogger<Program> logger)
    {
        var constraints = license.GetConstraints();
        // The comparison is >=, so the limit itself is refused: with MaxCertificates 10 and 10
        // counted, this order gets 402.
        if (await licenseUsage.CountLicensedCertificatesAsync(ct) >= constraints.MaxCertificates)
            return Results.Problem(
                $"This installation allows {constraints.MaxCertificates} licensed certificates " +
                $"({constraints.Tier} edition). " +
                $"Upgrade your license or revoke unused certificates to continue.",
                statusCode: StatusCodes.Status402PaymentRequired,
                title: "License limit reached");

        var account = await accountRepo.GetByIdAsync(req.AcmeAccountId, ct);

        if (account is null)
            return Results.Problem(statusCode: 400, title: "ACME account not found");

        // An account with no AccountUrl is treated as not yet registered with the CA.
        if (account.AccountUrl is null)
            return Results.Problem(
                "Register the ACME account with Let's Encrypt before ordering certificates.",
                statusCode: 400,
                title: "ACME account not registered");

        var sans = (req.AdditionalDomains ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim().ToLowerInvariant())
            .ToList();

        // The common name is normalised the same way and placed first, so the wildcard check
        // covers it as well as the SANs.
        var allIdentifiers = new[] { req.CommonName.Trim().ToLowerInvariant() }.Concat(sans).ToList();
        var wildcards = allIdentifiers.Where(d => d.StartsWith("*.", StringComparison.Ordinal)).ToList();
        // The match against the enum name ignores case, so "http01" counts as HTTP-01.
        var isHttp01 = string.Equals(req.ChallengeType, nameof(AcmeChallengeType.Http01), StringComparison.OrdinalIgnoreCase);

        // HTTP-01 proves control of a single specific hostname and cannot validate a wildcard;
        // reject the combination up front with a clear reason before any order is created.
        if (wildcards.Count > 0 && isHttp01)
            return Results.Problem(
                $"{string.Join(", ", wildcards)} {(wildcards.Count == 1 ? "is a wildcard" : "are wildcards")}, and HTTP-01 proves control of a single specific hostname. Use DNS-01, which is the only validation method defined for wildcard certificates.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "HTTP-01 cannot validate a wildcard domain");

        var cert = new PublicCertificate
        {
            CommonName = req.CommonName.Trim().ToLowerInvariant(),
            SubjectAlternativeNames = sans,
            RenewalProvider = PublicCaRenewalProvider.LetsEncrypt,
            AcmeAccountId = req.AcmeAccountId,
            DnsProviderId = req.DnsProviderId
        };

        // An unknown challenge type falls back to Dns01 and an unknown key algorithm to EcdsaP256. A
        // missing renewal window becomes 30 days.
        cert.ChallengeType = Enum.TryParse<AcmeChallengeType>(req.ChallengeType, true, out var challengeType) ? challengeType : AcmeChallengeType.Dns01;
        cert.CertKeyAlgorithm = Enum.TryParse<KeyAlgorithm>(req.KeyAlgorithm, true, out var keyAlgorithm) ? keyAlgorithm : KeyAlgorithm.EcdsaP256;
        cert.RenewalTriggerDays = req.RenewalTriggerDays ?? 30;

        // The certificate is saved as Pending before the CA is contacted, so a record exists even
        // if ordering fails. Both catch blocks update this same record.
        cert.Status = PublicCertificateStatus.Pending;
        await repo.SaveAsync(cert, ct);

        try
        {
            var order = await acme.CreateOrderAsync(cert, account, ct);

            return Results.Ok(new
            {
                cert.Id,
                cert.CommonName,
                cert.Status,
                Order = MapOrderSummary(order)
            });
        }
        catch (AcmeException ex)
        {
            // CA errors are not logged here; their message goes back to the caller with 502.
            cert.Status = PublicCertificateStatus.Failed;
            await repo.UpdateAsync(cert, ct);

            return Results.Problem(ex.Message, statusCode: 502, title: "ACME order failed");
        }
        catch (Exception ex)
        {
            // Any other exception is logged, the record is still marked Failed, and the caller
            // gets 502.
            logger.LogError(ex, "Public certificate order for '{CommonName}' failed before an ACME order existed; marking Failed.", cert.CommonName);

            cert.Status = PublicCertificateStatus.Failed;
            await repo.UpdateAsync(cert, ct);

            return Results.Problem(ex.Message, statusCode: 502, title: "Certificate order failed");
        }
    }
}

internal sealed record SignCsrRequest(string CsrPem, Guid TemplateId, Guid? IssuingCaId = null);
internal sealed record SuspendRequest(bool Suspend, string? Comment);
internal sealed record RevokeRequest(string Reason, string? Comment);

/// <summary>
/// Holds one page of items together with the total count across all pages.
/// </summary>
internal sealed class PagedResult<T>
{
    public int Total { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    public List<T> Items { get; init; } = [];
}
