/*
 * Each tick loads the repository's auto-renew candidates. It skips those with no issued
 * certificate, one not in Issued status, or one expiring beyond the threshold, and asks
 * PrivateCertificateService to renew the rest one at a time. A failure on one certificate is
 * logged and counted without stopping the others. The tick ends with a summary of candidate,
 * renewed, skipped and failed counts.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Background loop that automatically renews private/service-authentication certificates. Each
/// tick scans for Auto-policy <see cref="Models.PrivateCertificate"/>s whose issued leaf is close
/// to expiry and runs the renewal through <see cref="PrivateCertificateService.RenewAsync"/>.
/// </summary>
public sealed class PrivateCertRenewalService : PeriodicBackgroundServiceBase<PrivateCertRenewalOptions>
{
    /// <summary>
    /// Passed to RenewAsync as the trigger identity for renewals this loop starts.
    /// </summary>
    private const string TriggeredBySystem = "system:private-cert-renewal";

    private readonly ILogger<PrivateCertRenewalService> _logger;

    public PrivateCertRenewalService(
        IServiceScopeFactory scopeFactory,
        IOptions<PrivateCertRenewalOptions> options,
        ILogger<PrivateCertRenewalService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var repo = scoped.GetRequiredService<IPrivateCertificateRepository>();
        var svc = scoped.GetRequiredService<PrivateCertificateService>();
        var clock = scoped.GetRequiredService<IClock>();

        var now = clock.UtcNow;
        var candidates = await repo.GetAutoRenewCandidatesAsync(ct);
        if (candidates.Count == 0)
        {
            _logger.LogDebug("PrivateCertRenewal tick: candidates=0");
            return;
        }

        var renewed = 0;
        var skipped = 0;
        var failed = 0;

        foreach (var pc in candidates)
        {
            // Checked before each certificate, so a host shutdown stops the batch between
            // renewals; the exception propagates to the base loop, which then ends.
            ct.ThrowIfCancellationRequested();
            var issued = pc.IssuedCertificate;
            if (issued is null || issued.Status != CertificateStatus.Issued)
            {
                skipped++;
                continue;
            }

            // Falls back to 30 days when the expression is null, such as when there is no
            // template. Example: with a threshold of 30, NotAfter 45 days out is skipped, while 20
            // days out or already past is renewed.
            var threshold = pc.Template?.RenewalThresholdDays ?? 30;
            if (issued.NotAfter > now.AddDays(threshold))
            {
                skipped++;
                continue;
            }

            try
            {
                await svc.RenewAsync(pc.Id, TriggeredBySystem, ct);
                renewed++;
                _logger.LogInformation(
                    "PrivateCertificate {Id} ({CommonName}) renewal submitted (was due {NotAfter:O}).",
                    pc.Id, pc.CommonName, issued.NotAfter);
            }
            catch (Exception ex)
            {
                // The catch takes every exception, including a cancellation thrown from
                // RenewAsync. That one is counted as failed, and the check at the top of the next
                // iteration then stops the loop if candidates remain.
                failed++;
                _logger.LogError(ex,
                    "PrivateCertificate {Id} ({CommonName}) renewal failed — it will retry next tick.",
                    pc.Id, pc.CommonName);
            }
        }

        _logger.LogInformation(
            "PrivateCertRenewal tick: candidates={Candidates}, renewed={Renewed}, skipped={Skipped}, failed={Failed}",
            candidates.Count, renewed, skipped, failed);
    }
}
