/*
 * Moves public certificate orders forward through ACME on each tick, and then places orders for
 * certificates due for renewal. Active orders are capped per tick and each is matched to its
 * certificate and account. DNS-01 orders waiting on propagation have their challenges triggered
 * once the delay has passed, and other orders are polled. An issued certificate gets an audit
 * entry and is then deployed. An Invalid DNS-01 order may get one fresh order. A failure on one
 * item is logged and the loop goes on, so one bad order or certificate never stops the others.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;

using System.Text.Json;

namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class AcmePollingService : PeriodicBackgroundServiceBase<AcmePollingOptions>
{
    private readonly ILogger<AcmePollingService> _logger;
    /// <summary>
    /// Read once from IOptions at construction, so every tick uses the same MaxOrdersPerTick.
    /// </summary>
    private readonly AcmePollingOptions _options;

    // How long to wait for DNS propagation before triggering DNS-01 challenges.
    private const int DnsPropagationDelaySecs = 15;

    public AcmePollingService(
        IServiceScopeFactory scopeFactory,
        IOptions<AcmePollingOptions> options,
        ILogger<AcmePollingService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    //-------------------------------------------------------------------------

    protected override async Task RunOnceAsync(
        IServiceProvider scoped,
        CancellationToken ct)
    {
        // The five services are resolved once from this tick's provider and passed to both steps,
        // so polling and renewal work through the same objects.
        var certRepo    = scoped.GetRequiredService<IPublicCertificateRepository>();
        var accountRepo = scoped.GetRequiredService<IAcmeAccountRepository>();
        var acme        = scoped.GetRequiredService<AcmeService>();
        var deployment  = scoped.GetRequiredService<IDeploymentService>();
        var auditRepo   = scoped.GetRequiredService<IAuditRepository>();

        // Polling runs before renewal, so an order created by TriggerAutoRenewalAsync in this tick
        // is not polled until a later tick. That also gives a DNS-01 renewal time to pass its
        // propagation delay before its challenges are triggered.
        await PollActiveOrdersAsync(certRepo, accountRepo, acme, deployment,
            auditRepo, _options, ct);

        await TriggerAutoRenewalAsync(certRepo, accountRepo, acme, deployment, ct);
    }

    //-------------------------------------------------------------------------

    private async Task PollActiveOrdersAsync(
        IPublicCertificateRepository certRepo,
        IAcmeAccountRepository accountRepo,
        AcmeService acme,
        IDeploymentService deployment,
        IAuditRepository auditRepo,
        AcmePollingOptions options,
        CancellationToken ct)
    {
        IReadOnlyList<AcmeOrder> activeOrders;
        // If the order list can't be read, only the polling step ends: RunOnceAsync still goes on
        // to auto-renewal.
        try
        {
            activeOrders = await certRepo.GetActiveOrdersAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AcmePolling: failed to fetch active orders.");
            return;
        }

        if (activeOrders.Count == 0)
        {
            _logger.LogDebug("AcmePolling: no active orders to poll.");
            return;
        }

        // Cap the batch to protect the finalize endpoint send-rate on large estates.
        var batch = activeOrders.Take(options.MaxOrdersPerTick).ToList();

        // Example: with 120 active orders and MaxOrdersPerTick at 50, the first 50 in the order
        // the repository returned are processed and a warning is logged. The other 70 are not
        // touched this tick.
        if (batch.Count < activeOrders.Count)
        {
            _logger.LogWarning(
                "AcmePolling: {Total} active orders found; processing first {Batch} this tick (MaxOrdersPerTick={Max}).",
                activeOrders.Count, batch.Count, options.MaxOrdersPerTick);
        }
        else
        {
            _logger.LogDebug(
                "AcmePolling: polling {Count} active order(s).", batch.Count);
        }

        // These counters feed only the summary log at the end. An order skipped because it is
        // Completed, still waiting, or missing its certificate or account counts toward neither.
        var completed = 0;
        var failed    = 0;

        foreach (var order in batch)
        {
            // This check sits outside the per-order try, so a cancellation leaves the loop and the
            // tick. It is not counted as a failed order.
            ct.ThrowIfCancellationRequested();

            // A Completed order needs no further work and is skipped without touching the CA.
            if (order.Status == AcmeOrderStatus.Completed)
            {
                continue;
            }

            // For DNS-01 orders waiting before their first challenge trigger, apply
            // the propagation delay before touching the CA.
            if (order.Status == AcmeOrderStatus.WaitingForDnsPropagation)
            {
                // Elapsed time is measured from the order's UpdatedAt. Example: updated 10 seconds
                // ago gives 10 < 15, so the order keeps waiting. At 20 seconds it falls through,
                // and its challenges are triggered further down.
                var waitElapsed = DateTime.UtcNow - order.UpdatedAt;
                if (waitElapsed.TotalSeconds < DnsPropagationDelaySecs)
                {
                    _logger.LogDebug(
                        "AcmePolling: order {OrderId} waiting for DNS propagation " +
                        "({Elapsed:F0}s / {Delay}s).",
                        order.Id, waitElapsed.TotalSeconds, DnsPropagationDelaySecs);
                    continue;
                }
            }

            // A missing certificate or account skips the order without counting it as a failure.
            // The next tick tries it again if it is still returned as active.
            PublicCertificate? cert;
            try
            {
                cert = await certRepo.GetByIdAsync(order.PublicCertificateId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                _logger.LogError(ex,
                    "AcmePolling: failed to load cert {CertId} for order {OrderId}; will retry next tick.",
                    order.PublicCertificateId, order.Id);
                continue;
            }
            if (cert is null)
            {
                _logger.LogWarning(
                    "AcmePolling: cert {CertId} not found for order {OrderId}; skipping.",
                    order.PublicCertificateId, order.Id);
                continue;
            }

            AcmeAccount? account;
            try
            {
                account = await accountRepo.GetByIdAsync(order.AcmeAccountId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                _logger.LogError(ex,
                    "AcmePolling: failed to load account {AccountId} for order {OrderId}; will retry next tick.",
                    order.AcmeAccountId, order.Id);
                continue;
            }
            if (account is null)
            {
                _logger.LogWarning(
                    "AcmePolling: account {AccountId} not found for order {OrderId}; skipping.",
                    order.AcmeAccountId, order.Id);
                continue;
            }

            try
            {
                // WaitingForDnsPropagation means records were published and the
                // delay has elapsed — trigger challenges rather than polling the order.
                if (order.Status == AcmeOrderStatus.WaitingForDnsPropagation)
                {
                    // The order is not polled in the same tick: after the trigger, continue moves
                    // straight to the next order.
                    await acme.TriggerChallengesAsync(order, account, ct);
                    _logger.LogInformation(
                        "AcmePolling: DNS propagation delay elapsed for order {OrderId} " +
                        "({CommonName}); challenges triggered.",
                        order.Id, cert.CommonName);
                    continue;
                }

                // The isRenewal check reads cert.Thumbprint again after PollOrderAsync, so the
                // value from before the poll has to be saved here.
                var priorThumbprint = cert.Thumbprint;
                var issued = await acme.PollOrderAsync(order, cert, account, ct);

                // An order the CA marked Invalid may be re-ordered once if it was
                // a DNS-01 order with a provider.
                if (!issued && order.Status == AcmeOrderStatus.Invalid)
                {
                    // Invalid is read from the order as it stands after PollOrderAsync returns. A
                    // re-order attempt does not increment failed, and its own errors are handled
                    // inside it.
                    await TryReorderAfterDnsFailureAsync(
                        certRepo, acme, order, cert, account, ct);
                }

                if (issued)
                {
                    completed++;
                    _logger.LogInformation(
                        "AcmePolling: certificate issued for {CommonName} (order {OrderId}).",
                        cert.CommonName, order.Id);

                    // A renewal needs a non-empty prior thumbprint that differs from the new one,
                    // ignoring case. Example: prior ab12 and new CD34 is a renewal. A null or
                    // empty prior is a first issuance, and a prior equal to the new value is also
                    // recorded as Issued.
                    var isRenewal = !string.IsNullOrEmpty(priorThumbprint)
                                 && !string.Equals(priorThumbprint, cert.Thumbprint,
                                                   StringComparison.OrdinalIgnoreCase);
                    // The audit write catches its own errors, so deployment still runs when
                    // auditing fails.
                    await WriteCertAuditAsync(auditRepo, cert, priorThumbprint, isRenewal, ct);

                    // Deployment has its own try, so a deployment error is logged without
                    // incrementing failed, and the certificate still counts as issued.
                    try
                    {
                        var run = await deployment.DeployAllForCertAsync(
                            cert.Id,
                            CertSource.PublicCertificate,
                            DeploymentTrigger.PostRenewal,
                            ct);

                        // A run that finishes with failures only logs a warning naming the run id.
                        // It does not change the counters.
                        if (!run.Succeeded)
                        {
                            _logger.LogWarning(
                                "AcmePolling: deployment run {RunId} had failures for {CommonName}.",
                                run.Id, cert.CommonName);
                        }
                    }
                    catch (Exception depEx)
                    {
                        _logger.LogError(depEx,
                            "AcmePolling: deployment failed after certificate issuance for {CommonName}.",
                            cert.CommonName);
                    }
                }
            }
            catch (AcmeException ex)
            {
                // Both catch blocks count the order as failed and move on to the next one. They
                // differ only in the log message.
                failed++;
                _logger.LogError(ex,
                    "AcmePolling: ACME error polling order {OrderId} for {CommonName}.",
                    order.Id, cert.CommonName);
            }
            catch (Exception ex)
            {
                failed++;
                _logger.LogError(ex,
                    "AcmePolling: unexpected error polling order {OrderId}; will retry next tick.",
                    order.Id);
            }
        }

        // The summary is logged only when something was issued or failed, so ticks where every
        // order was skipped or still pending write nothing at information level.
        if (completed > 0 || failed > 0)
        {
            _logger.LogInformation(
                "AcmePolling tick: polled={Polled}, issued={Completed}, errors={Failed}",
                batch.Count, completed, failed);
        }
    }

    //--- Audit: certificate issuance / renewal events ---

    private async Task WriteCertAuditAsync(
        IAuditRepository auditRepo,
        PublicCertificate cert,
        string          priorThumbprint,
        bool            isRenewal,
        CancellationToken ct)
    {
        // Any exception from the repository is reduced to a warning, so issuance handling and
        // deployment go on.
        try
        {
            // The event type and description follow isRenewal, with NotAfter written as
            // yyyy-MM-dd. DetailsJson carries both thumbprints, and PriorThumbprint may be null or
            // empty on a first issuance.
            await auditRepo.AddAsync(new AuditLogEntry
            {
                EventType     = isRenewal ? "PublicCertificate.Renewed" : "PublicCertificate.Issued",
                ActorIdentity = "system",
                ResourceId    = cert.Id,
                ResourceType  = "PublicCertificate",
                Description   = isRenewal
                    ? $"Public certificate '{cert.CommonName}' renewed via ACME. " +
                      $"New thumbprint {cert.Thumbprint}, expires {cert.NotAfter:yyyy-MM-dd}."
                    : $"Public certificate '{cert.CommonName}' issued via ACME. " +
                      $"Thumbprint {cert.Thumbprint}, expires {cert.NotAfter:yyyy-MM-dd}.",
                DetailsJson   = JsonSerializer.Serialize(new
                {
                    cert.CommonName,
                    NewThumbprint   = cert.Thumbprint,
                    PriorThumbprint = priorThumbprint,
                    cert.NotAfter,
                    IsRenewal       = isRenewal
                })
            }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "AcmePolling: failed to write audit entry for cert {CertId} ({CommonName}).",
                cert.Id, cert.CommonName);
        }
    }

    //-------------------------------------------------------------------------
    // DNS-01 re-order recovery: one fresh order per failed one, bounded per
    // window, and only for DNS-01 orders that have a provider to publish through.

    /// <summary>
    /// More than one DNS-01 failure within this window stops automatic re-ordering.
    /// </summary>
    private static readonly TimeSpan DnsReorderWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// A fresh order is placed only for a DNS-01 order whose certificate has a DNS provider, and
    /// only while that certificate has at most one Invalid order in the last hour. Every outcome,
    /// errors included, is logged here and never thrown to the poll loop.
    /// </summary>
    private async Task TryReorderAfterDnsFailureAsync(
        IPublicCertificateRepository certRepo,
        AcmeService acme,
        AcmeOrder failedOrder,
        PublicCertificate cert,
        AcmeAccount account,
        CancellationToken ct)
    {
        // Failures of other challenge types return at once without a log entry.
        if (failedOrder.ChallengeType != AcmeChallengeType.Dns01)
        {
            return;
        }

        if (cert.DnsProviderId is null)
        {
            return; // manually published — nothing to re-publish automatically
        }

        try
        {
            var recentFailures = await certRepo.CountInvalidOrdersSinceAsync(
                cert.Id, DateTime.UtcNow - DnsReorderWindow, ct);

            // Example: a count of 1 in the last hour places one fresh order. A count of 2 stops
            // and asks for a manual retry.
            if (recentFailures > 1)
            {
                _logger.LogWarning(
                    "AcmePolling: DNS-01 validation failed again for {CommonName} " +
                    "({Failures} failures in the last {Window}); not re-ordering. " +
                    "Check that the _acme-challenge TXT record is published and " +
                    "visible to public resolvers, then retry manually.",
                    cert.CommonName, recentFailures, DnsReorderWindow);
                return;
            }

            _logger.LogWarning(
                "AcmePolling: DNS-01 validation failed for {CommonName} ({Error}); placing one " +
                "fresh order — the TXT record may not have reached the CA's resolver " +
                "within {Delay}s.",
                cert.CommonName, failedOrder.ErrorMessage, DnsPropagationDelaySecs);

            // Nothing else is done with the new order in this call: it is not polled or triggered
            // here.
            var newOrder = await acme.CreateOrderAsync(cert, account, ct);
            _logger.LogInformation(
                "AcmePolling: re-ordered {CommonName} after DNS-01 failure (new order {OrderId}).",
                cert.CommonName, newOrder.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "AcmePolling: automatic re-order after DNS-01 failure did not succeed for {CommonName}.",
                cert.CommonName);
        }
    }

    //-------------------------------------------------------------------------

    /// <summary>
    /// For any certificate due for renewal, place a new order so the poll loop
    /// can complete renewal without human intervention.
    /// </summary>
    private async Task TriggerAutoRenewalAsync(
        IPublicCertificateRepository certRepo,
        IAcmeAccountRepository accountRepo,
        AcmeService acme,
        IDeploymentService deployment,
        CancellationToken ct)
    {
        IReadOnlyList<PublicCertificate> dueForRenewal;
        // If the due list can't be read, the error is logged and the renewal step ends for this
        // tick.
        try
        {
            dueForRenewal = await certRepo.GetDueForRenewalAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "AcmePolling: failed to fetch certificates due for renewal.");
            return;
        }

        if (dueForRenewal.Count == 0)
        {
            _logger.LogDebug("AcmePolling: no certificates due for auto-renewal.");
            return;
        }

        _logger.LogInformation(
            "AcmePolling: {Count} certificate(s) due for auto-renewal.",
            dueForRenewal.Count);

        foreach (var cert in dueForRenewal)
        {
            ct.ThrowIfCancellationRequested();

            // A certificate without an ACME account can't be ordered, so it is skipped with a
            // warning.
            if (cert.AcmeAccountId is null)
            {
                _logger.LogWarning(
                    "AcmePolling: cert {Id} ({CommonName}) has no ACME account; " +
                    "skipping auto-renewal.",
                    cert.Id, cert.CommonName);
                continue;
            }

            AcmeAccount? account;
            try
            {
                account = await accountRepo.GetByIdAsync(cert.AcmeAccountId.Value, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "AcmePolling: failed to load account {AccountId} for cert {Id}; will retry next tick.",
                    cert.AcmeAccountId, cert.Id);
                continue;
            }
            if (account is null)
            {
                _logger.LogWarning(
                    "AcmePolling: ACME account {AccountId} not found for cert {Id}; " +
                    "skipping auto-renewal.",
                    cert.AcmeAccountId, cert.Id);
                continue;
            }

            try
            {
                var newOrder = await acme.CreateOrderAsync(cert, account, ct);
                _logger.LogInformation(
                    "AcmePolling: renewal order created for {CommonName} " +
                    "(order {OrderId}).",
                    cert.CommonName, newOrder.Id);

                // The branch follows the certificate's challenge type. HTTP-01 challenges are
                // triggered at once. A DNS-01 order in WaitingForDnsPropagation is left to
                // PollActiveOrdersAsync, which applies the 15-second delay on a later tick. Any
                // other status is treated as DNS-01 without a provider, which the operator has to
                // complete.
                if (cert.ChallengeType == AcmeChallengeType.Http01)
                {
                    await acme.TriggerChallengesAsync(newOrder, account, ct);
                    _logger.LogInformation(
                        "AcmePolling: HTTP-01 challenges triggered for renewed cert {CommonName}.",
                        cert.CommonName);
                }
                else if (newOrder.Status == AcmeOrderStatus.WaitingForDnsPropagation)
                {
                    _logger.LogInformation(
                        "AcmePolling: renewal order {OrderId} for {CommonName} — " +
                        "DNS records published, awaiting propagation.",
                        newOrder.Id, cert.CommonName);
                }
                else
                {
                    // DNS-01 without a provider: the operator must publish TXT records
                    // manually then trigger validation.
                    _logger.LogWarning(
                        "AcmePolling: renewal order {OrderId} for {CommonName} uses DNS-01 " +
                        "without a provider. Publish the TXT record manually then click " +
                        "Trigger Validation.",
                        newOrder.Id, cert.CommonName);
                }
            }
            catch (Exception ex)
            {
                // A failure for one certificate is logged, and the loop continues with the next.
                _logger.LogError(ex,
                    "AcmePolling: failed to create renewal order for {CommonName}.",
                    cert.CommonName);
            }
        }
    }
}
