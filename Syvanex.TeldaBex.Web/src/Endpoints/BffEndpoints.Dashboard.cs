/*
 * Builds the dashboard payload in one handler by reading from several repositories and the
 * database context, then shaping the results into one anonymous object returned as 200 OK.
 * Certificates are filtered once into a target-only list, and every certificate count and the
 * recent-certificate list come from that list. Device, alert, enrolment and CA data are used
 * unfiltered. Deployment targets are loaded as narrow rows and reduced by a summary helper. Admin
 * users are counted directly in the database.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// BFF endpoints for the React front end. Endpoints reuse the existing
/// TargetCertificateService, ApprovalService, DeployService, etc. — the BFF is
/// a thin DTO translation layer over the same business logic the Razor pages
/// call. Wire-shape DTOs live in Web/Mapping/*.
public static partial class BffEndpoints
{
    // ----- Dashboard -----

    /// <summary>Aggregated dashboard payload — one round-trip for the React shell.</summary>
    private static async Task<IResult> GetDashboardAsync(
        ICertificateRepository certRepo,
        IDeviceRepository deviceRepo,
        IEnrollmentRequestRepository enrollRepo,
        INotificationRepository notifRepo,
        ICaRepository caRepo,
        ISystemSettingsRepository settingsRepo,
        TeldaBexDbContext db,
        CancellationToken ct)
    {
        // Each read is awaited before the next begins, so none of these calls run concurrently.
        var certs   = await certRepo.GetAllAsync(ct);
        var devices = await deviceRepo.GetAllAsync(ct);
        // Only the number of pending requests reaches the payload.
        var pending = await enrollRepo.GetPendingAsync(ct);
        var unread  = await notifRepo.CountUnreadAsync(ct);
        // Read and unread alerts are both included, capped at five from offset zero, and their
        // order is whatever the repository returns.
        var notifs  = await notifRepo.GetAllAsync(unreadOnly: false, skip: 0, take: 5, ct);
        var cas     = await caRepo.GetAllAsync(ct);
        var settings = await settingsRepo.GetAsync(ct);
        // Online and offline come from this summary, while the device total and the decommissioned
        // count come from the full device list.
        var deviceSummary = await deviceRepo.GetStatusSummaryAsync(ct);

        // Strip the implicit mTLS enrolment cert plus any cert issued by an
        // Agent Identity CA (Full) — they're infrastructure certs, not
        // something for an admin to send to a deployment target.
        var targetCerts = certs
            .Where(c => c.TemplateId != BuiltInTemplates.AgentMtlsId
                      && c.CertificateAuthority?.IsAgentIdentityCa != true)
            .ToList();

        // The time is captured once so that every certificate is tested for expiry against the
        // same instant.
        var now = DateTime.UtcNow;
        var expiringCount = targetCerts.Count(c => BffEndpoints.IsExpiring(c, now));

        // Admin user counts
        var adminTotal = await db.AdminUsers.CountAsync(ct);
        // This is a second query, and it counts only users whose IsActive flag is true.
        var adminActive = await db.AdminUsers.CountAsync(u => u.IsActive, ct);

        // Deployment-target breakdown by status + configured state. Tuple row
        // type — DeploymentTarget.LastStatus is non-nullable; Disabled is
        // represented by IsEnabled=false rather than a separate enum value.
        var targetRows = await db.DeploymentTargets
            .AsNoTracking()
            .Select(t => new { t.PublicCertificateId, t.IssuedCertificateId, t.LastStatus, t.IsEnabled })
            .ToListAsync(ct);
        // The anonymous rows are copied into summary rows, from which the payload takes the All
        // breakdown (configured, deployed, failed, pending) and the Enabled, Public and Private
        // counts.
        var byStatus = DeploymentTargetSummary.From(targetRows.Select(t =>
            new DeploymentTargetSummary.Row(t.PublicCertificateId, t.IssuedCertificateId, t.LastStatus, t.IsEnabled)));

        // A URL that is null, empty or only whitespace counts as not set; for example, "  " gives
        // false.
        var serverConfigured = !string.IsNullOrWhiteSpace(settings.ServerUrl);
        // The CA list is not filtered, so an agent-identity CA alone is enough to make this true.
        var hasAnyCa = cas.Count > 0;

        // The recent-certificates section sorts the filtered list by IssuedAt, newest first, and
        // keeps five, so infrastructure certificates never appear there.
        return Results.Ok(new
        {
            certificates = new
            {
                total        = targetCerts.Count,
                active       = targetCerts.Count(c => c.Status == CertificateStatus.Active),
                expiringSoon = expiringCount,
                expired      = targetCerts.Count(c => c.Status == CertificateStatus.Expired),
                revoked      = targetCerts.Count(c => c.Status == CertificateStatus.Revoked),
                suspended    = targetCerts.Count(c => c.Status == CertificateStatus.Suspended),
            },
            devices = new
            {
                total           = devices.Count,
                online          = deviceSummary.Online,
                offlineDevices  = deviceSummary.Offline,
                decommissioned  = devices.Count(d => d.IsDecommissioned),
            },
            users = new
            {
                total  = adminTotal,
                active = adminActive,
            },
            deploymentTargets = new
            {
                configured     = byStatus.All.Configured,
                enabled        = byStatus.Enabled,
                deployed       = byStatus.All.Deployed,
                failed         = byStatus.All.Failed,
                pending        = byStatus.All.Pending,
                publicTargets  = byStatus.Public,
                privateTargets = byStatus.Private,
            },
            enrollments = new
            {
                pendingApproval = pending.Count,
            },
            alerts = new
            {
                unread = unread,
                recent = notifs.Select(BffEndpoints.MapNotification).ToList(),
            },
            recentCertificates = targetCerts
                .OrderByDescending(c => c.IssuedAt)
                .Take(5)
                .Select(BffEndpoints.MapCert)
                .ToList(),
            setup = new
            {
                serverFqdnSet = serverConfigured,
                hasCa         = hasAnyCa,
            },
        });
    }
}
