/*
 * Registers the named console handlers of the BffEndpoints partial class (dashboard, alerts,
 * certificate inventory and issuance, enrolment review, CA hierarchy, audit, settings, SCEP
 * endpoints, self-service portal and tools, public ACME certificates) on their /bff routes. The
 * console group requires the teldabex:console policy; the self-service group only an
 * authenticated user. The ACME order actions sit beside the public-certificate routes that
 * MapAppsBffEndpoints adds under /bff/apps (console-only except the portal's own /csrs routes),
 * and the HTTP-01 answer, the CRLs and OCSP are anonymous.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services.Background;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    public static void MapBffHandlerEndpoints(this WebApplication app)
    {
        var bff = app.MapGroup("/bff").RequireAuthorization("teldabex:console");
        var bffSelf = app.MapGroup("/bff").RequireAuthorization();

        // Dashboard and alerts
        bff.MapGet("/dashboard", GetDashboardAsync);
        bff.MapGet("/alerts", GetNotifications);
        bff.MapPost("/alerts/{id:guid}/read", MarkNotificationRead);

        // Private certificate inventory and operator issuance
        bff.MapGet("/certificates", GetCertificates);
        bff.MapGet("/certificates/{id:guid}", GetCertificate);
        bff.MapGet("/certificates/{id:guid}/pem", DownloadCertificatePem);
        bff.MapGet("/certificates/{id:guid}/cer", DownloadCertificateCer);
        bff.MapPost("/certificates/{id:guid}/revoke", RevokeCertificate);
        bff.MapPost("/certificates/{id:guid}/suspend", SuspendCertificate);
        bff.MapPost("/certificates/sign-csr", SignCsr);
        bff.MapPost("/certificates/{id:guid}/unsuspend", UnsuspendCertificate);
        bff.MapGet("/devices", GetDevices);

        // Enrolment review
        bff.MapGet("/enrollments/pending", GetPendingEnrollments);
        bff.MapGet("/enrollments/{id:guid}/script", GetEnrollmentScript);
        bff.MapPost("/enrollments/{id:guid}/approve", ApproveEnrollment);
        bff.MapPost("/enrollments/{id:guid}/reject", RejectEnrollment);

        // CA hierarchy
        bff.MapGet("/cas", GetCas);
        bff.MapGet("/ca", GetActiveCa);
        bff.MapPost("/cas/root", InitCreateHandler);
        bff.MapPost("/ca/initialise", InitHandler);
        bff.MapPost("/cas/{parentId:guid}/intermediate", InitIntermediateHandler);
        bff.MapGet("/cas/{id:guid}/pem", CaCertPemHandler);
        bff.MapGet("/cas/{id:guid}/cer", CaCertDerHandler);
        bff.MapDelete("/cas/{id:guid}", DeleteCaHandler);
        bff.MapPost("/cas/{id:guid}/set-default", SetSystemDefaultHandler);
        bff.MapPut("/cas/{id:guid}/base-url", UpdateCaBaseUrlHandler);
        bff.MapGet("/ca/pem", ExportPemHandler);
        bff.MapGet("/ca/cer", ExportDerHandler);
        bff.MapDelete("/ca", DeleteHandler);

        // Audit log and domain membership
        bff.MapGet("/audit", GetAuditHandler);
        bff.MapGet("/server/domain-membership", GetDomainStatusHandler);

        // Settings: logs, agent defaults, server listener and TLS, restart, downloads
        bff.MapGet("/settings/logs", GetLogTail);
        bff.MapGet("/settings/agent", GetAgentSettings);
        bff.MapPut("/settings/agent", UpdateAgentSettings);
        bff.MapGet("/settings/server", GetServerSettings);
        bff.MapPut("/settings/server", UpdateServerSettings);
        bff.MapPost("/settings/server/tls/self-signed", RegenerateSelfSignedCertificate);
        bff.MapPost("/settings/server/tls/pfx", UploadServerPfx);
        bff.MapPost("/settings/server/restart", RestartService).RequireAuthorization("teldabex:admin");
        bff.MapGet("/downloads/agents", ListAgentDownloads);

        // Settings: CRL, alert routing, mail, webhooks, syslog, blocked addresses
        bff.MapGet("/settings/crl", GetCrlSettings);
        bff.MapPut("/settings/crl", UpdateCrlSettings);
        bff.MapPost("/settings/crl/publish-now", PublishCrlNow);
        bff.MapGet("/settings/alerts", GetAlertRouting);
        bff.MapPut("/settings/alerts", UpdateAlertRouting);
        bff.MapGet("/settings/mail", GetMailSettings);
        bff.MapPost("/settings/mail/test", SendTestEmail);
        bff.MapGet("/settings/webhooks", GetWebhookSettingsAsync);
        bff.MapPut("/settings/webhooks", UpdateWebhookSettingsAsync);
        bff.MapPost("/settings/webhooks/test", SendTestWebhookAsync);
        bff.MapGet("/settings/syslog", GetSyslogSettingsAsync);
        bff.MapPut("/settings/syslog", UpdateSyslogSettingsAsync);
        bff.MapPost("/settings/syslog/test", TestSyslogAsync);
        bff.MapDelete("/settings/security/blocked-ips/{id:guid}", UnblockIpAsync);

        // SCEP endpoints
        bff.MapGet("/scep-endpoints", ListScepEndpointsAsync);
        bff.MapGet("/scep-endpoints/{id:guid}", GetScepEndpointAsync);
        bff.MapPost("/scep-endpoints", CreateScepEndpointAsync);

        // Self-service portal and tools
        bffSelf.MapGet("/my-certificates", GetMyCertificatesAsync);
        bffSelf.MapGet("/my-enrollments", GetMyEnrollmentRequestsAsync);
        bffSelf.MapPost("/my-certificates/csr", SubmitMyCsrAsync);
        bffSelf.MapGet("/portal/templates", GetSelfServiceTemplatesAsync);
        bffSelf.MapPost("/portal/enroll", EnrollAsync);
        bffSelf.MapPost("/tools/convert", ConvertCertificateAsync);
        bffSelf.MapGet("/tools/csr", GetPendingCsrsAsync);
        bffSelf.MapPost("/tools/csr", GenerateCsrAsync);
        bffSelf.MapDelete("/tools/csr/{id:guid}", DiscardPendingCsrAsync);

        // Public (ACME) certificates, ACME and DNS connections, portal CSR completion. Portal users
        // complete and package their own CSRs (the handlers check the owner), so only the
        // /csrs routes stay open to any signed-in user; the rest is console-only.
        var apps = app.MapGroup("/bff/apps").RequireAuthorization();
        ((IEndpointConventionBuilder)apps).Add(b =>
        {
            if (b is RouteEndpointBuilder { RoutePattern.RawText: { } path } && !path.Contains("/csrs/"))
                b.Metadata.Add(new AuthorizeAttribute("teldabex:console"));
        });
        apps.MapAppsBffEndpoints();
        apps.MapPost("/certificates", CreatePublicCertificate);
        apps.MapPost("/certificates/{id:guid}/export-pfx", ExportPfx);
        apps.MapPost("/certificates/{id:guid}/acknowledge", AcknowledgeAcmeChallenge);
        apps.MapPost("/certificates/{id:guid}/poll", PollPublicCertOrder);
        apps.MapPost("/certificates/{id:guid}/renew", RenewPublicCert);
        apps.MapPut("/certificates/{id:guid}/settings", UpdatePublicCertSettings);
        apps.MapDelete("/certificates/{id:guid}", DeletePublicCert);

        // HTTP-01 answer for the ACME CA; served without TLS (PlaintextHttpPaths).
        app.MapGet("/.well-known/acme-challenge/{token}", async (string token, IPublicCertificateRepository repo, CancellationToken ct) =>
            await repo.GetHttp01ChallengeAsync(token, ct) is { } challenge
                ? Results.Text(challenge.KeyAuthorization, "application/octet-stream")
                : Results.NotFound())
            .AllowAnonymous();

        // CRL and OCSP at the paths each CA writes into its certificates (CrlPathFor, OcspPathFor);
        // served without TLS (PlaintextHttpPaths). The CRLs are the files CrlPublisherService and
        // publish-now write; OCSP takes a POSTed request or a base64 one in the path (RFC 6960 A.1).
        app.MapGet("/crl/{caId:guid}/{kind:regex(^(full|delta)$)}.crl", async (Guid caId, string kind, IOptions<CrlPublisherOptions> options, CancellationToken ct) =>
            Path.Combine(options.Value.OutputDirectory, $"{caId}-{kind}.crl") is var path && File.Exists(path)
                ? Results.Bytes(await File.ReadAllBytesAsync(path, ct), "application/pkix-crl")
                : Results.NotFound())
            .AllowAnonymous();
        app.MapPost("/ocsp/{caId:guid}", async (Guid caId, HttpRequest request, ICaEngine engine, CancellationToken ct) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body, ct);
            return Results.Bytes(await engine.ProcessOcspRequestAsync(caId, body.ToArray(), ct), "application/ocsp-response");
        }).AllowAnonymous();
        app.MapGet("/ocsp/{caId:guid}/{**encoded}", async (Guid caId, string encoded, ICaEngine engine, CancellationToken ct) =>
            Results.Bytes(await engine.ProcessOcspRequestAsync(caId, Convert.FromBase64String(Uri.UnescapeDataString(encoded)), ct), "application/ocsp-response"))
            .AllowAnonymous();
    }
}
