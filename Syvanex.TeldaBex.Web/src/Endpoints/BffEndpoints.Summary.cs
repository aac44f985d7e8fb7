/*
 * The second dashboard handler of BffEndpoints.CertificatesAndEnrollments.cs, left out of the build: it is written against
 * members that exist nowhere (SettingKeys, DeploymentTargetSummary.Compute, TeldaBexDbContext
 * AuditEvents, CertificateAuthority Type/Certificate/CertificateId, IssuedCertificate Subject and
 * IsEffectivelyDiscoveryExpired, AgentStatus Active/Stale/Unmanaged). The dashboard job is
 * served by GetDashboardAsync (BffEndpoints.Dashboard.cs). See README, "Left out of the build".
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data;
using static Syvanex.TeldaBex.Web.ApiSurface.Contracts.ContractMappers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// Builds the dashboard payload in a single pass from several repositories plus direct context
    /// queries. Certificate counts and the expiring list use every certificate loaded here, so
    /// their cost grows with the table size.
    /// </summary>
    private static async Task<IResult> GetSummary(
        ICertificateRepository certRepo, IDeviceRepository deviceRepo,
        IEnrollmentRequestRepository enrollRepo, INotificationRepository notifRepo,
        ICaRepository caRepo, ISystemSettingsRepository settingsRepo,
        TeldaBexDbContext db, CancellationToken ct)
    {
        // The setting is a comma list of day counts, and tokens that do not parse as integers are
        // dropped. For example, "30, 14,x,7" yields [30, 14, 7], which is returned to the client
        // unchanged as expiryThresholds.
        var thresholdCsv = await settingsRepo.GetAsync(SettingKeys.ExpiryThresholds, ct);
        var thresholds   = thresholdCsv.Split(',')
                            .Select(s => int.TryParse(s.Trim(), out var v) ? v : (int?)null)
                            .Where(v => v.HasValue).Select(v => v!.Value).ToList();

        // This one timestamp is shared by every daysLeft value below, so all of them are computed
        // against the same instant.
        var allCerts   = await certRepo.GetAllAsync(ct);
        var now        = DateTime.UtcNow;
        var devices    = await deviceRepo.GetAllAsync(ct);
        // The set of certificate ids of agent-identity authorities is handed to IsPki. IsPki
        // itself excludes agent-issued certificates through each certificate's own authority
        // navigation.
        var caCertIds  = (await caRepo.GetAllAsync(ct))
                            .Where(c => c.IsAgentIdentityCa)
                            .Select(c => c.CertificateId).ToHashSet();

        // PKI only — exclude agent mTLS and agent-CA-issued (management) certs from the dashboard.
        static bool IsPki(IssuedCertificate c, HashSet<Guid> caCertIds) =>
            c.TemplateId != BuiltInTemplates.AgentMtlsId && !(c.CertificateAuthority?.IsAgentIdentityCa ?? false);
        // Each counter applies IsPki, so agent mTLS certificates and certificates from
        // agent-identity authorities never appear in any tile.
        var stats = new
        {
            issued    = allCerts.Count(c => IsPki(c, caCertIds) && c.Status == CertificateStatus.Issued),
            revoked   = allCerts.Count(c => IsPki(c, caCertIds) && c.Status == CertificateStatus.Revoked),
            suspended = allCerts.Count(c => IsPki(c, caCertIds) && c.Status == CertificateStatus.Suspended),
            expired   = allCerts.Count(c => IsPki(c, caCertIds) && c.Status == CertificateStatus.Expired),
            // Earliest-to-lapse (soonest expiry first) among non-agent Issued certs.
            expiringSoon = allCerts
                .Where(c => IsPki(c, caCertIds) && c.Status == CertificateStatus.Issued)
                .OrderBy(c => c.NotAfter)
                .Take(10)
                .Select(c => new
                {
                    c.Id, c.Subject, thumbprint = c.Thumbprint, c.NotAfter,
                    daysLeft   = (int)(c.NotAfter - now).TotalDays,
                    caName     = c.CertificateAuthority?.Name,
                    c.TemplateId, c.CertificateAuthorityId,
                }).ToList(),
            enrolledDevices = devices.Count(d => !d.IsDecommissioned),
        };

        // Each Issued certificate that is not discovery-expired becomes a row keyed by its own id,
        // with no issued id, a default status and Enabled true. Each enabled deployment target
        // then adds a row of its own. Awaiting the continuation runs the target query and projects
        // its rows before Concat.
        var summaryDeployRows = allCerts
            .Where(c => !c.IsEffectivelyDiscoveryExpired && c.Status == CertificateStatus.Issued)
            .Select(c => new DeploymentTargetSummary.Row(c.Id, null, default, Enabled: true))
            .Concat(await db.DeploymentTargets.AsNoTracking()
                .Where(t => t.IsEnabled)
                .Select(t => new { t.PublicCertificateId, t.IssuedCertificateId, t.LastStatus, t.IsEnabled })
                .ToListAsync(ct)
                .ContinueWith(ts => ts.Result.Select(t =>
                    new DeploymentTargetSummary.Row(t.PublicCertificateId, t.IssuedCertificateId, t.LastStatus, t.IsEnabled)), ct))
            .ToList();

        // Deployment coverage summary.
        var deploy = DeploymentTargetSummary.Compute(
            summaryDeployRows,
            summaryDeployRows
                .Where(r => r.Enabled)
                .Select(r => r.PublicCertificateId ?? r.IssuedCertificateId ?? Guid.Empty)
                .ToHashSet());

        // Recent activity = security/audit events (logins, cert issuance/revocation, enrollment
        // decisions) — the same feed as the Audit Log page. NOT deployment/push batch logs, which
        // are noisy operational history that belongs to the Deployments page.
        var recent = await db.AuditEvents.AsNoTracking()
            .OrderByDescending(e => e.OccurredAt)
            .Take(10)
            .Select(e => new { e.Id, e.EventType, e.Actor, e.Details, e.OccurredAt })
            .ToListAsync(ct);

        // Device health counts from AgentStatus.
        var activeDevices = devices.Where(d => !d.IsDecommissioned).ToList();
        // Counts only devices that are not decommissioned. A device whose status falls outside
        // these four values is not counted in any bucket.
        var agentStatus = new
        {
            active   = activeDevices.Count(d => d.AgentStatus == AgentStatus.Active),
            stale    = activeDevices.Count(d => d.AgentStatus == AgentStatus.Stale),
            offline  = activeDevices.Count(d => d.AgentStatus == AgentStatus.Offline),
            unmanaged= activeDevices.Count(d => d.AgentStatus == AgentStatus.Unmanaged),
        };

        // These three awaits run one after another on the same injected context, and none of them
        // depends on the others' results.
        var unread    = await notifRepo.CountUnreadAsync(ct);
        var pending   = await enrollRepo.GetPendingAsync(ct);
        var rootCa    = await caRepo.GetActiveAsync(ct);
        // Sub-CA cards list only intermediate authorities that are not agent-identity. With no
        // such authority, allSubCasActive is false and not vacuously true, because of the Count >
        // 0 guard.
        var subCas    = (await caRepo.GetAllAsync(ct))
                        .Where(c => c.Type == CertificateAuthorityType.Intermediate && !c.IsAgentIdentityCa)
                        .Select(c => new
                        {
                            c.Id, c.Name, c.IsActive,
                            certThumbprint = c.Certificate?.Thumbprint,
                            certNotAfter   = c.Certificate?.NotAfter,
                        })
                        .ToList();

        // Ops feed: agent identity cert issues/revokes are operational noise, not audit-log material —
        // keep them off this home page.
        var opsRecent = recent.Where(e =>
            e.EventType is not ("AgentIdentityCertIssued" or "AgentIdentityCertRevoked")).ToList();

        // The ca block is null when no active root exists. daysLeft truncates toward zero, so 9.8
        // days left gives 9 and half a day past expiry gives 0.
        return Results.Ok(new
        {
            stats,
            agentStatus,
            deploy,
            recentActivity = opsRecent,
            unreadAlerts   = unread,
            pendingApprovals = pending.Count,
            expiryThresholds = thresholds,
            ca = rootCa is null ? null : new
            {
                name        = rootCa.Name,
                thumbprint  = rootCa.Certificate?.Thumbprint,
                notAfter    = rootCa.Certificate?.NotAfter,
                daysLeft    = rootCa.Certificate is null ? (int?)null
                              : (int)(rootCa.Certificate.NotAfter - now).TotalDays,
                subCaCount  = subCas.Count,
                allSubCasActive = subCas.Count > 0 && subCas.All(c => c.IsActive),
                subCaCards  = subCas,
            },
        });
    }
}
