/*
 * Pushes a certificate to its deployment targets, either inline (DeployTargetAsync,
 * DeployAllForCertAsync) or by first writing Deploying result rows that
 * ProcessPendingDeploymentsAsync later executes and completes. Every path starts with
 * ResolveCertMaterialAsync, which decrypts a stored PFX with the protector for its source and
 * turns it into leaf, chain and private key PEM. Each target is then handed to ExecuteTargetAsync,
 * which merges any credential config and dispatches to the executor registered for the target's
 * type. Results are saved on a DeploymentRun before the target's status fields are updated and an
 * audit entry is written. DeployScheduledDueAsync compares each window target's current thumbprint
 * with LastDeployedThumbprint and deploys only when the schedule evaluator allows it.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Implements IDeploymentService.
/// 
/// Deploy flow:
/// 1. Load target.
/// 2. Resolve certificate material:
///      PublicCertificateId set  → load PublicCertificate; CertificatePem → leaf PEM + chain PEM;
///                                   decrypt stored PFX (EncryptedPfxBase64) → KeyPem = PFX private key
///      IssuedCertificateId set  → load IssuedCertificate; decrypt stored Private Cert PFX →
///                                   leaf PEM, chain PEM and KeyPem from the PFX
/// 3. Overlay credential config onto ConfigJson, look up IDeploymentExecutor for target.Type.
/// 4. Call executor.ExecuteAsync.
/// 5. Persist DeploymentRun + DeploymentTargetResult rows.
/// 6. Update target.LastStatus / LastDeployedAt / LastDeployedThumbprint and write an audit entry.
/// </summary>
internal sealed class DeploymentService : IDeploymentService
{
    private readonly IDeploymentTargetRepository _targets;
    private readonly IDeploymentCredentialRepository _credentials;
    private readonly IDeploymentRunRepository _runs;
    private readonly ICertificateRepository _internalCerts;
    private readonly IPublicCertificateRepository _publicCerts;
    private readonly IDataProtector _protector;
    /// <summary>
    /// Unprotects EncryptedPfxBase64 on public certificates. Data Protection payloads can only be
    /// unprotected by a protector with the same purpose string, so this purpose must match the one
    /// used when the PFX was stored.
    /// </summary>
    private readonly IDataProtector _acmePfxProtector;
    /// <summary>
    /// Has its own purpose, so a payload protected for public certificates cannot be unprotected
    /// here, and the reverse holds too.
    /// </summary>
    private readonly IDataProtector _privateCertPfxProtector;
    /// <summary>
    /// Built once in the constructor and keyed by each executor's TargetType; ExecuteTargetAsync
    /// picks an executor by looking up target.Type.
    /// </summary>
    private readonly IReadOnlyDictionary<DeploymentTargetType, IDeploymentExecutor> _executors;
    private readonly IAuditRepository _audit;
    private readonly ILogger<DeploymentService> _logger;

    public DeploymentService(
        IDeploymentTargetRepository targets,
        IDeploymentCredentialRepository credentials,
        IDeploymentRunRepository runs,
        ICertificateRepository internalCerts,
        IPublicCertificateRepository publicCerts,
        IDataProtectionProvider dp,
        IEnumerable<IDeploymentExecutor> executors,
        IAuditRepository audit,
        ILogger<DeploymentService> logger)
    {
        _targets = targets;
        _credentials = credentials;
        _runs = runs;
        _internalCerts = internalCerts;
        _publicCerts = publicCerts;
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _acmePfxProtector = dp.CreateProtector("Syvanex.TeldaBex.Acme.Keys");
        _privateCertPfxProtector = dp.CreateProtector("Syvanex.TeldaBex.PrivateCerts.Pfx");
        // ToDictionary throws ArgumentException on a duplicate key, so two executors that report
        // the same TargetType make construction of the service fail.
        _executors = executors.ToDictionary(e => e.TargetType);
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Deploys one target inside the caller's request. Certificate material is resolved before any
    /// run exists, so a resolution failure throws to the caller and nothing is recorded. On success
    /// the run is saved first, then the target's status, then the audit entry.
    /// </summary>
    public async Task<DeploymentRun> DeployTargetAsync(
        Guid targetId,
        DeploymentTrigger trigger = DeploymentTrigger.Manual,
        CancellationToken ct = default)
    {
        var target = await _targets.GetByIdAsync(targetId, ct)
            ?? throw new InvalidOperationException($"DeploymentTarget {targetId} not found.");

        // Throws for a missing or inactive certificate, a missing PEM, or a PFX that is missing,
        // undecryptable or empty. Nothing has been persisted at this point.
        var material = await ResolveCertMaterialAsync(target, ct);

        var run = new DeploymentRun
        {
            PublicCertificateId = target.PublicCertificateId,
            IssuedCertificateId = target.IssuedCertificateId,
            Trigger = trigger,
            CertificateThumbprint = material.Thumbprint,
        };

        var result = await ExecuteTargetAsync(target, material, ct);
        run.TargetResults.Add(result);
        run.CompletedAt = DateTime.UtcNow;
        // Only Success counts as success, so a Skipped result (no executor for the type) still
        // marks the run as not succeeded.
        run.Succeeded = result.Status == DeploymentTargetResultStatus.Success;

        // The run is saved before the target row, so the history entry exists even if the status
        // update or audit write that follows fails.
        await _runs.AddAsync(run, ct);
        await _runs.SaveAsync(ct);

        await UpdateTargetStatusAsync(target, result, material.Thumbprint, ct);
        await WriteDeploymentAuditAsync(target, result, material.Thumbprint, trigger, ct);

        return run;
    }

    /// <summary>
    /// Deploys every enabled target of one certificate in a single run. Non-manual triggers defer
    /// maintenance-window targets to DeployScheduledDueAsync. Each outcome still yields a recorded
    /// run: all deferred, no targets, or a real execution.
    /// </summary>
    public async Task<DeploymentRun> DeployAllForCertAsync(
        Guid certId,
        CertSource source,
        DeploymentTrigger trigger = DeploymentTrigger.PostIssuance,
        CancellationToken ct = default)
    {
        // Any source other than PublicCertificate queries issued-certificate targets. Disabled targets
        // are dropped before the deferral check, so they count neither as deferred nor as enabled.
        var enabled = (source == CertSource.PublicCertificate
                ? await _targets.GetByPublicCertAsync(certId, ct)
                : await _targets.GetByIssuedCertAsync(certId, ct))
            .Where(t => t.IsEnabled)
            .ToList();

        // Targets with a maintenance window are not deployed immediately unless
        // the run is an explicit manual deploy (override): a scheduled target
        // waits for DeployScheduledDueAsync.
        var deferred = new List<DeploymentTarget>();
        // A Manual trigger bypasses deferral completely, so ScheduleEnabled targets deploy
        // immediately together with the rest.
        if (trigger != DeploymentTrigger.Manual)
        {
            // The ToList snapshot is required because the loop removes items from enabled.
            // Enumerating a live query over the list while removing from it would throw.
            foreach (var scheduled in enabled.Where(t => t.ScheduleEnabled).ToList())
            {
                enabled.Remove(scheduled);
                deferred.Add(scheduled);
                _logger.LogInformation(
                    "Deployment to target {TargetId} ({Name}) deferred to its maintenance window.",
                    scheduled.Id, scheduled.Name);
            }
        }

        // The material is never resolved on this path, so the run stores an empty thumbprint and
        // is marked succeeded. Its Notes list the deferred target names.
        if (enabled.Count == 0 && deferred.Count > 0)
        {
            // A run that only defers is still recorded — otherwise a newly
            // issued certificate could vanish from the deployment history.
            var deferredRun = new DeploymentRun
            {
                PublicCertificateId  = source == CertSource.PublicCertificate ? certId : null,
                IssuedCertificateId  = source == CertSource.IssuedCertificate ? certId : null,
                Trigger              = trigger,
                CertificateThumbprint = string.Empty,
                CompletedAt          = DateTime.UtcNow,
                Succeeded            = true,
                Notes                = DescribeDeferred(deferred),
            };
            await _runs.AddAsync(deferredRun, ct);
            await _runs.SaveAsync(ct);
            return deferredRun;
        }

        if (enabled.Count == 0)
        {
            _logger.LogDebug("No enabled deployment targets for cert {CertId} ({Source})", certId, source);
            var emptyRun = new DeploymentRun
            {
                PublicCertificateId  = source == CertSource.PublicCertificate     ? certId : null,
                IssuedCertificateId  = source == CertSource.IssuedCertificate ? certId : null,
                Trigger              = trigger,
                CertificateThumbprint = string.Empty,
                CompletedAt           = DateTime.UtcNow,
                Succeeded             = true,
                Notes                 = "No enabled targets.",
            };
            await _runs.AddAsync(emptyRun, ct);
            await _runs.SaveAsync(ct);
            return emptyRun;
        }

        // Material is resolved once, from the first target, and shared by all targets because they
        // point at the same certificate. If it throws, the whole call fails and no run or target
        // status is written.
        var material = await ResolveCertMaterialAsync(enabled[0], ct);

        var run = new DeploymentRun
        {
            PublicCertificateId   = source == CertSource.PublicCertificate     ? certId : null,
            IssuedCertificateId   = source == CertSource.IssuedCertificate ? certId : null,
            Trigger               = trigger,
            CertificateThumbprint = material.Thumbprint,
        };

        // Executors run concurrently. Task.WhenAll returns results in the order of enabled, not in
        // completion order, which lets the Zip below pair each target with its own result.
        var results = await Task.WhenAll(enabled.Select(t => ExecuteTargetAsync(t, material, ct)));
        foreach (var r in results) run.TargetResults.Add(r);
        run.CompletedAt = DateTime.UtcNow;
        // Deferred targets are not in results, so they never affect this flag. Example: results
        // [Success, Success, DeploymentFailed] give false, while two successes plus one deferred
        // target give true with the deferral noted.
        run.Succeeded = results.All(r => r.Status == DeploymentTargetResultStatus.Success);
        if (deferred.Count > 0)
        {
            // Explain a partial run: the operator ran NOW but some targets wait
            // for their window — partial success must be visible, not implied.
            run.Notes = DescribeDeferred(deferred);
        }

        await _runs.AddAsync(run, ct);
        await _runs.SaveAsync(ct);

        // Status updates and audit writes run one after another, after the run is saved. Each
        // UpdateTargetStatusAsync call saves the target repository separately.
        foreach (var (target, result) in enabled.Zip(results))
        {
            await UpdateTargetStatusAsync(target, result, material.Thumbprint, ct);
            await WriteDeploymentAuditAsync(target, result, material.Thumbprint, trigger, ct);
        }

        // Example: 3 targets with 2 successes logs "2/3 targets succeeded".
        _logger.LogInformation("Deployment run {RunId} for cert {CertId}: {Succeeded}/{Total} targets succeeded",
            run.Id, certId, results.Count(r => r.Status == DeploymentTargetResultStatus.Success), results.Length);
        return run;
    }

    // ── Async deploy (dispatch model) ────────────────────────────────────────
    // Creates the DeploymentRun + TargetResult rows in DEPLOYING status and
    // returns IMMEDIATELY. ProcessPendingDeploymentsAsync then runs the
    // pending rows and completes the run.

    public async Task<DeploymentRun> StartDeployTargetAsync(
        Guid targetId,
        DeploymentTrigger trigger = DeploymentTrigger.Manual,
        CancellationToken ct = default)
    {
        // Queue-style counterpart of DeployTargetAsync: it records the intent and returns without
        // calling any executor.
        var target = await _targets.GetByIdAsync(targetId, ct)
            ?? throw new InvalidOperationException($"DeploymentTarget {targetId} not found.");

        // Resolve first so an unresolvable cert fails the request loudly rather
        // than creating a run that can never be processed.
        var material = await ResolveCertMaterialAsync(target, ct);

        var run = new DeploymentRun
        {
            PublicCertificateId   = target.PublicCertificateId,
            IssuedCertificateId   = target.IssuedCertificateId,
            Trigger               = trigger,
            CertificateThumbprint = material.Thumbprint,
        };
        // This Deploying status is the marker ProcessRunAsync filters on to decide what still
        // needs executing. CompletedAt stays unset until FinalizeRunIfDone finds no Deploying
        // rows.
        run.TargetResults.Add(new DeploymentTargetResult
        {
            DeploymentTargetId = target.Id,
            Status             = DeploymentTargetResultStatus.Deploying,
        });

        await _runs.AddAsync(run, ct);
        await _runs.SaveAsync(ct);

        // The target shows Deploying until UpdateTargetStatusAsync replaces it with the real
        // outcome during processing.
        target.LastStatus = DeploymentTargetResultStatus.Deploying;
        target.UpdatedAt  = DateTime.UtcNow;
        await _targets.SaveAsync(ct);

        return run;
    }

    /// <summary>
    /// Unlike DeployAllForCertAsync, there is no maintenance-window deferral here: ScheduleEnabled
    /// targets get rows as well. The default trigger is Manual.
    /// </summary>
    public async Task<DeploymentRun> StartDeployAllForCertAsync(
        Guid certId,
        CertSource source,
        DeploymentTrigger trigger = DeploymentTrigger.Manual,
        CancellationToken ct = default)
    {
        var enabled = (source == CertSource.PublicCertificate
                ? await _targets.GetByPublicCertAsync(certId, ct)
                : await _targets.GetByIssuedCertAsync(certId, ct))
            .Where(t => t.IsEnabled)
            .ToList();

        if (enabled.Count == 0)
        {
            var emptyRun = new DeploymentRun
            {
                PublicCertificateId   = source == CertSource.PublicCertificate     ? certId : null,
                IssuedCertificateId   = source == CertSource.IssuedCertificate ? certId : null,
                Trigger               = trigger,
                CertificateThumbprint = string.Empty,
                CompletedAt           = DateTime.UtcNow,
                Succeeded             = true,
                Notes                 = "No enabled targets.",
            };
            await _runs.AddAsync(emptyRun, ct);
            await _runs.SaveAsync(ct);
            return emptyRun;
        }

        // Resolution runs before any row is written, so an unusable certificate throws here and
        // leaves no run behind. Only the thumbprint is kept; ProcessRunAsync resolves the material
        // again.
        var material = await ResolveCertMaterialAsync(enabled[0], ct);

        var run = new DeploymentRun
        {
            PublicCertificateId   = source == CertSource.PublicCertificate     ? certId : null,
            IssuedCertificateId   = source == CertSource.IssuedCertificate ? certId : null,
            Trigger               = trigger,
            CertificateThumbprint = material.Thumbprint,
        };
        // All rows DEPLOYING up front — ProcessPendingDeploymentsAsync finishes them.
        foreach (var t in enabled)
        {
            // One Deploying row per enabled target. Each is later matched back to its target by
            // DeploymentTargetId.
            run.TargetResults.Add(new DeploymentTargetResult
            {
                DeploymentTargetId = t.Id,
                Status             = DeploymentTargetResultStatus.Deploying,
            });
        }
        await _runs.AddAsync(run, ct);
        await _runs.SaveAsync(ct);

        foreach (var t in enabled)
        {
            // Every target is flagged in memory first and all are saved with one SaveAsync call.
            t.LastStatus = DeploymentTargetResultStatus.Deploying;
            t.UpdatedAt  = DateTime.UtcNow;
        }
        await _targets.SaveAsync(ct);

        return run;
    }

    /// <summary>
    /// Example: deferred targets named "web1" and "lb" produce "Deferred to a deployment window:
    /// web1, lb."
    /// </summary>
    private static string DescribeDeferred(IReadOnlyList<DeploymentTarget> deferred)
        => "Deferred to a deployment window: " +
           string.Join(", ", deferred.Select(t => t.Name)) + ".";

    // ── Scheduled (window-gated) deployment ─────────────────────────────────

    /// <summary>
    /// Deploys certs that have arrived since each maintenance-window target
    /// last received one — but only inside its declared window.
    ///
    /// "Arrived" = the target's current certificate (by thumbprint) differs
    /// from <c>LastDeployedThumbprint</c>. This makes the feature
    /// restart-proof — the target row itself is the record of what it last
    /// deployed, so restarts, scan gaps and enable-toggles all behave sanely:
    /// a window target waits until it holds a cert it has not yet received,
    /// and receives it on the first scan inside its window.
    /// </summary>
    public async Task<int> DeployScheduledDueAsync(CancellationToken ct = default)
    {
        // Captured once, so every target in one scan is evaluated against the same instant.
        var now = DateTime.UtcNow;
        var deployed = 0;

        foreach (var target in (await _targets.GetAllAsync(ct))
                     .Where(t => t.IsEnabled && t.ScheduleEnabled))
        {
            // Cancellation stops the scan between targets and returns the count so far instead of
            // throwing.
            if (ct.IsCancellationRequested) break;

            var (thumbprint, notBefore) = await ResolveCurrentCertAsync(target, ct);
            if (thumbprint is null) continue;                              // no cert bound
            // The comparison ignores case, so "ab12" and "AB12" count as the same certificate. A
            // null LastDeployedThumbprint never matches, so a target that has never deployed
            // proceeds.
            if (string.Equals(target.LastDeployedThumbprint, thumbprint,
                              StringComparison.OrdinalIgnoreCase)) continue; // already has it

            // NotBefore of the current certificate goes to the evaluator together with the
            // target's schedule settings and the scan time.
            var verdict = DeploymentScheduleEvaluator.Evaluate(
                target.ScheduleSettings(), notBefore, now);

            if (verdict.Decision == DeploymentScheduleDecision.Unusable)
            {
                _logger.LogWarning(
                    "Deployment target {TargetId} ({Name}) has an unusable window: {Reason}",
                    target.Id, target.Name, verdict.Reason);
                continue;
            }

            if (!verdict.ShouldDeploy)
            {
                _logger.LogDebug(
                    "Target {TargetId} ({Name}) not due: {Reason}",
                    target.Id, target.Name, verdict.Reason);
                continue;
            }

            _logger.LogInformation(
                "Deployment window open for target {TargetId} ({Name}): {Reason}",
                target.Id, target.Name, verdict.Reason);
            try
            {
                // DeployTargetAsync reloads the target and resolves the material again. The
                // counter increases whenever it returns, even if the executor reported
                // DeploymentFailed. A failure leaves LastDeployedThumbprint unchanged, so the next
                // scan inside the window tries again.
                await DeployTargetAsync(target.Id, DeploymentTrigger.PostRenewal, ct);
                deployed++;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a failed material resolution, are logged and the scan
                // continues with the next target.
                _logger.LogError(ex,
                    "Scheduled deployment to target {TargetId} ({Name}) failed",
                    target.Id, target.Name);
            }
        }

        return deployed;
    }

    /// <summary>
    /// Finds the certificate a window target is currently bound to and what
    /// state it is in: the PublicCertificate's issued thumbprint and
    /// NotBefore, or the InternalCa row (Issued one only). Null thumbprint
    /// means nothing deployable is bound.
    /// </summary>
    private async Task<(string? Thumbprint, DateTime NotBefore)> ResolveCurrentCertAsync(
        DeploymentTarget target, CancellationToken ct)
    {
        // The public certificate wins when both ids are set, the same precedence
        // ResolveCertMaterialAsync uses.
        if (target.PublicCertificateId is { } pubId)
        {
            var pub = await _publicCerts.GetByIdAsync(pubId, ct);
            if (pub is null || !pub.IsActive || string.IsNullOrWhiteSpace(pub.Thumbprint))
                return (null, DateTime.UtcNow);
            // A missing NotBefore falls back to the current time.
            return (pub.Thumbprint, pub.NotBefore ?? DateTime.UtcNow);
        }

        if (target.IssuedCertificateId is { } intId)
        {
            var issued = await _internalCerts.GetByIdAsync(intId, ct);
            // Only Status Issued returns a thumbprint. A row without a stored PFX still passes
            // this check; ResolveCertMaterialAsync then throws, and DeployScheduledDueAsync logs
            // that exception.
            if (issued is null || issued.Status != CertificateStatus.Issued)
                return (null, DateTime.UtcNow);
            return (X509Certificate2.CreateFromPem(issued.CertificatePem).Thumbprint, issued.NotBefore);
        }

        return (null, DateTime.UtcNow);
    }

    // ── Pending / in-flight deploy processing ────────────────────────────────

    /// <summary>
    /// Drives every active run one step: executes its DEPLOYING target rows
    /// and completes the run once no row is still deploying.
    /// </summary>
    public async Task ProcessPendingDeploymentsAsync(CancellationToken ct = default)
    {
        // Each run has its own try block, so an exception in one run is logged and the remaining
        // runs are still processed.
        foreach (var run in await _runs.GetActiveAsync(ct))
        {
            try { await ProcessRunAsync(run, ct); }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "DeploymentJobRunner: failed to process run {RunId}; will retry next tick.", run.Id);
            }
        }
    }

    private async Task ProcessRunAsync(DeploymentRun run, CancellationToken ct)
    {
        // Only rows still in Deploying status are worked on; rows that already have an outcome are
        // left as they are.
        var pending = run.TargetResults
            .Where(s => s.Status == DeploymentTargetResultStatus.Deploying).ToList();

        // With no Deploying rows, FinalizeRunIfDone always sets CompletedAt, so the run is closed
        // and saved.
        if (pending.Count == 0)
        {
            FinalizeRunIfDone(run);
            if (run.CompletedAt is not null) await _runs.SaveAsync(ct);
            return;
        }

        // Load each pending row's target.
        var targetsById = new Dictionary<Guid, DeploymentTarget>();
        foreach (var row in pending)
        {
            // A target that no longer exists marks its row Skipped and is left out of execution.
            // Skipped rows later make the run unsuccessful.
            var target = await _targets.GetByIdAsync(row.DeploymentTargetId, ct);
            if (target is null)
            {
                // Target deleted while the run was in flight.
                row.Status = DeploymentTargetResultStatus.Skipped;
                row.ErrorMessage = "Target was deleted before deployment could run.";
            }
            else
            {
                targetsById[row.DeploymentTargetId] = target;
            }
        }

        // All targets of a run share its certificate, so the material is
        // resolved once from the first target.
        CertMaterial? material = null;
        // When every target has been deleted, execution is skipped and the run is finalized as not
        // succeeded.
        if (targetsById.Count > 0)
        {
            try
            {
                material = await ResolveCertMaterialAsync(
                    targetsById.Values.First(), ct);
            }
            catch (Exception ex)
            {
                // Only rows whose target still exists are marked failed; deleted-target rows keep
                // Skipped. No audit entry is written on this path, and LastDeployedThumbprint is
                // left unchanged.
                foreach (var row in pending.Where(t => targetsById.ContainsKey(t.DeploymentTargetId)))
                {
                    row.Status = DeploymentTargetResultStatus.DeploymentFailed;
                    row.ErrorMessage = "Could not resolve certificate material: " + ex.Message;
                }
                foreach (var target in targetsById.Values)
                {
                    target.LastStatus = DeploymentTargetResultStatus.DeploymentFailed;
                    target.UpdatedAt = DateTime.UtcNow;
                }
                await _targets.SaveAsync(ct);
            }

            if (material is not null)
            {
                // Targets execute concurrently with shared material, just as in
                // DeployAllForCertAsync.
                var freshResults = await Task.WhenAll(
                    targetsById.Select(kv => ExecuteTargetAsync(kv.Value, material, ct)));

                foreach (var fresh in freshResults)
                {
                    // ExecuteTargetAsync returns new result objects, but the run's own rows are
                    // what gets saved, so each outcome is copied onto the pending row with the
                    // same target id.
                    var row = pending.First(r => r.DeploymentTargetId == fresh.DeploymentTargetId);
                    row.Status       = fresh.Status;
                    row.ErrorMessage = fresh.ErrorMessage;
                    row.Notes        = fresh.Notes;
                }

                foreach (var (targetId, target) in targetsById)
                {
                    // The updated pending row, not the new result object, goes to the status
                    // update and the audit entry.
                    var result = pending.First(r => r.DeploymentTargetId == targetId);
                    await UpdateTargetStatusAsync(target, result, material.Thumbprint, ct);
                    await WriteDeploymentAuditAsync(target, result, material.Thumbprint, run.Trigger, ct);
                }
            }
        }

        FinalizeRunIfDone(run);
        await _runs.SaveAsync(ct);
    }

    /// <summary>
    /// Example: rows [Success, Skipped] set CompletedAt and Succeeded false. A run with no rows at
    /// all also ends as not succeeded, unlike the empty runs the deploy methods create directly.
    /// </summary>
    private static void FinalizeRunIfDone(DeploymentRun run)
    {
        if (run.TargetResults.Any(r => r.Status == DeploymentTargetResultStatus.Deploying)) return;
        run.CompletedAt = DateTime.UtcNow;
        run.Succeeded = run.TargetResults.Count > 0
            && run.TargetResults.All(r => r.Status == DeploymentTargetResultStatus.Success);
    }

    // ── Shared per-target execution ──────────────────────────────────────────

    private async Task<DeploymentTargetResult> ExecuteTargetAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct)
    {
        // When the target names a credential, its config is merged into the target's ConfigJson
        // and the merged target is what the executor receives. A missing credential only logs a
        // warning and the inline config is used.
        if (target.CredentialId is { } credId)
        {
            var cred = await _credentials.GetByIdAsync(credId, ct);
            if (cred is not null)
            {
                target = target.WithConfigJson(DeploymentCredentialOverlay.Apply(target.ConfigJson, cred.ConfigJson));
            }
            else
            {
                _logger.LogWarning("Deployment target {TargetId} references missing credential {CredId}; using inline config.",
                    target.Id, credId);
            }
        }

        // A type with no registered executor yields Skipped rather than DeploymentFailed, but it
        // still counts as not succeeded.
        if (!_executors.TryGetValue(target.Type, out var executor))
        {
            _logger.LogWarning("No executor registered for DeploymentTargetType {Type}", target.Type);
            return new DeploymentTargetResult
            {
                DeploymentTargetId = target.Id,
                Status             = DeploymentTargetResultStatus.Skipped,
                ErrorMessage       = $"No executor for target type '{target.Type}'.",
            };
        }

        try
        {
            // Only the credential lookup sits outside a try, so both a reported failure and a
            // thrown exception from the executor come back as DeploymentFailed results instead of
            // propagating.
            var result = await executor.ExecuteAsync(target, material, ct);
            return new DeploymentTargetResult
            {
                DeploymentTargetId = target.Id,
                Status             = result.Succeeded ? DeploymentTargetResultStatus.Success : DeploymentTargetResultStatus.DeploymentFailed,
                ErrorMessage       = result.ErrorMessage,
                Notes              = result.Notes,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Executor for {Type} threw unexpectedly on target {TargetId}", target.Type, target.Id);
            return new DeploymentTargetResult
            {
                DeploymentTargetId = target.Id,
                Status             = DeploymentTargetResultStatus.DeploymentFailed,
                ErrorMessage       = "Unhandled executor exception: " + ex.Message,
            };
        }
    }

    private async Task UpdateTargetStatusAsync(
        DeploymentTarget target, DeploymentTargetResult result, string thumbprint, CancellationToken ct)
    {
        // LastStatus is always overwritten. LastDeployedAt and LastDeployedThumbprint change only
        // on Success, so a failed attempt keeps the last good thumbprint, and scheduled retries
        // depend on that.
        target.LastStatus = result.Status;
        target.UpdatedAt  = DateTime.UtcNow;
        if (result.Status == DeploymentTargetResultStatus.Success)
        {
            target.LastDeployedAt         = DateTime.UtcNow;
            target.LastDeployedThumbprint = thumbprint;
        }
        await _targets.SaveAsync(ct);
    }

    // Deployment outcomes are the story of WHERE a cert went — they sit next
    // to the issuance/revocation entries a cert's history shows.
    private async Task WriteDeploymentAuditAsync(
        DeploymentTarget target,
        DeploymentTargetResult result,
        string thumbprint,
        DeploymentTrigger trigger,
        CancellationToken ct)
    {
        // Anything other than Success, including Skipped, is recorded as Deployment.Failed.
        var ok   = result.Status == DeploymentTargetResultStatus.Success;
        // Example: a 40-character thumbprint is shown as its first 16 characters followed by "…",
        // and an empty one as "(none)". DetailsJson still holds the full value.
        var thumb = string.IsNullOrEmpty(thumbprint) ? "(none)"
            : thumbprint.Length > 16 ? thumbprint[..16] + "…" : thumbprint;
        try
        {
            // The actor is "system" for every trigger, including Manual.
            await _audit.AddAsync(new AuditLogEntry
            {
                EventType    = ok ? "Deployment.Succeeded" : "Deployment.Failed",
                ActorIdentity = "system",
                ResourceId   = target.Id,
                ResourceType = "DeploymentTarget",
                Description  = ok
                    ? $"Certificate {thumb} deployed to '{target.Name}' ({target.Type}) — trigger: {trigger}."
                    : $"Deployment of certificate {thumb} to '{target.Name}' ({target.Type}) failed (trigger: {trigger}): {result.ErrorMessage}",
                DetailsJson  = JsonSerializer.Serialize(new
                {
                    TargetId     = target.Id,
                    TargetName   = target.Name,
                    TargetType   = target.Type.ToString(),
                    Thumbprint   = thumbprint,
                    Trigger      = trigger.ToString(),
                    Status       = result.Status.ToString(),
                    ErrorMessage = result.ErrorMessage,
                }),
            }, ct);
        }
        catch (Exception ex)
        {
            // An audit write must never fail a deployment that already ran.
            _logger.LogWarning(ex, "Failed to write deployment audit entry for target {TargetId}", target.Id);
        }
    }

    /// <summary>
    /// Exports the private key a PFX holds as passwordless PKCS#8 PEM — the
    /// form deployment targets consume. RSA, ECDSA and ECDH keys are tried
    /// in that order.
    /// </summary>
    private static string ExtractKeyPem(byte[] pfxBytes, string pfxPassword, Guid certId, string commonName)
    {
        // Exportable lets ExportPkcs8PrivateKey succeed. EphemeralKeySet keeps the loaded key in
        // memory instead of persisting it to a key store.
        try
        {
            using var cert = X509CertificateLoader.LoadPkcs12(pfxBytes, pfxPassword,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
            using AsymmetricAlgorithm key = cert.GetRSAPrivateKey()
                                            ?? cert.GetECDsaPrivateKey()
                                            ?? (AsymmetricAlgorithm?)cert.GetECDiffieHellmanPrivateKey()
                                            ?? throw new InvalidOperationException("the PFX contains no exportable RSA/EC private key");
            // The "PRIVATE KEY" label marks unencrypted PKCS#8, so the PEM needs no password. The
            // catch below also wraps the no-key case, adding the certificate id and name to the
            // message.
            return PemEncoding.WriteString("PRIVATE KEY", key.ExportPkcs8PrivateKey());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Could not extract the private key for PublicCertificate {certId} ({commonName}): {ex.Message}. " +
                "Targets that write a key file cannot deploy without it.", ex);
        }
    }

    /// <summary>
    /// Decomposes a PFX payload into PEM-encoded leaf certificate,
    /// CA chain, and combined chain representations. The leaf is the
    /// cert with a private key; all other certs are emitted as the CA chain.
    /// </summary>
    internal static (string LeafPem, string ChainPem, string FullChainPem) ExtractLeafAndChainPem(
        byte[] pfxBytes, string pfxPassword)
    {
        // Every certificate loaded from the PFX is disposed in the finally block, after its PEM
        // text has been produced.
        var collection = X509CertificateLoader.LoadPkcs12Collection(pfxBytes, pfxPassword,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        try
        {
            if (collection.Count == 0)
                throw new InvalidOperationException("the PFX contains no certificates");

            var list = collection.Cast<X509Certificate2>().ToList();
            // The first certificate with a private key is the leaf. The rest keep their order from
            // the PFX.
            var leaf = list.FirstOrDefault(c => c.HasPrivateKey)
                       ?? throw new InvalidOperationException("the PFX contains no certificate with an associated private key");

            var leafPem = leaf.ExportCertificatePem();
            // Example: a leaf plus two CA certificates gives two blocks in chainPem and three in
            // fullChainPem. With no CA certificates, chainPem is empty and fullChainPem is the
            // trimmed leaf.
            var chainPem = string.Join("\n",
                list.Where(c => !ReferenceEquals(c, leaf)).Select(c => c.ExportCertificatePem()));
            var fullChainPem = (leafPem + "\n" + chainPem).Trim();

            return (leafPem, chainPem, fullChainPem);
        }
        finally
        {
            foreach (var c in collection.Cast<X509Certificate2>())
                c.Dispose();
        }
    }

    private async Task<CertMaterial> ResolveCertMaterialAsync(DeploymentTarget target, CancellationToken ct)
    {
        // ACME / public path
        if (target.PublicCertificateId is { } pubId)
        {
            // A missing row throws as well, just like an inactive row.
            var cert = await _publicCerts.GetByIdAsync(pubId, ct)
                ?? throw new InvalidOperationException($"PublicCertificate {pubId} not found.");

            // A deployment target that still points at a deleted public cert must
            // fail loud and specific instead of silently matching nothing or
            // deploying a stale cert.
            if (!cert.IsActive)
                throw new InvalidOperationException(
                    $"PublicCertificate {cert.Id} ({cert.CommonName}) has been deleted — target " +
                    $"'{target.Name}' still points at it. Edit the target and select a current " +
                    "certificate.");

            // The PEM must be present because leaf and chain are split from this stored text
            // rather than from the PFX.
            if (string.IsNullOrWhiteSpace(cert.CertificatePem))
                throw new InvalidOperationException($"PublicCertificate {cert.Id} has no certificate PEM — not yet issued.");

            var (leafPem, chainPem) = SplitPemChain(cert.CertificatePem);

            // Passed on untrimmed, exactly as stored, while the leaf and chain parts come back
            // trimmed.
            var fullChainPem = cert.CertificatePem; // leaf + chain, as stored

            // The decrypted PFX is the only place the real private key lives
            // (encrypted at rest). We export it as passwordless PKCS#8 PEM so
            // targets can write the key file alongside the cert. If decryption
            // or extraction fails, we throw: the key is not optional.
            var pfxBytes = Array.Empty<byte>();
            var pfxPassword = string.Empty;
            var keyPem = string.Empty;

            if (string.IsNullOrWhiteSpace(cert.EncryptedPfxBase64))
            {
                throw new InvalidOperationException(
                    $"PublicCertificate {cert.Id} ({cert.CommonName}) has no stored PFX " +
                    "(EncryptedPfxBase64 is empty) — cannot deploy. Re-issue/renew the " +
                    "certificate so Syvanex TeldaBex captures the private key, then retry.");
            }

            try
            {
                // Unprotect returns Base64 text, which is then decoded into PFX bytes. A failure
                // in either step is rethrown as InvalidOperationException with the original as
                // inner exception.
                var pfxBase64 = _acmePfxProtector.Unprotect(cert.EncryptedPfxBase64);
                pfxBytes = Convert.FromBase64String(pfxBase64);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not decrypt stored PFX for PublicCertificate {Id}", cert.Id);
                throw new InvalidOperationException(
                    $"PublicCertificate {cert.Id} ({cert.CommonName}) has a PFX that could not be " +
                    "decrypted (Data Protection key mismatch or corrupted payload) — cannot deploy. " +
                    "If the Data Protection key ring changed, re-issue/renew the certificate to " +
                    "re-encrypt the PFX, then retry.", ex);
            }

            if (pfxBytes.Length == 0)
                throw new InvalidOperationException(
                    $"PublicCertificate {cert.Id} ({cert.CommonName}) decrypted to an empty PFX — " +
                    "cannot deploy.");

            // PFX without password
            // The PFX is opened with an empty password, and that same empty password is returned
            // in CertMaterial.
            keyPem = ExtractKeyPem(pfxBytes, pfxPassword, cert.Id, cert.CommonName);

            // The thumbprint comes from the stored row, not from the decrypted PFX. A missing
            // NotAfter becomes DateTime.MinValue.
            return new CertMaterial(
                CertPem:          leafPem,
                ChainPem:         chainPem,
                FullChainPem:     fullChainPem,
                KeyPem:           keyPem,
                PfxBytes:         pfxBytes,
                PfxPassword:      pfxPassword,
                Thumbprint:       cert.Thumbprint,
                CommonName:       cert.CommonName,
                NotAfter:         cert.NotAfter ?? DateTime.MinValue);
        }

        // Internal CA path
        if (target.IssuedCertificateId is { } intId)
        {
            // The issued path takes leaf, chain and key all from the PFX, unlike the public path,
            // which splits the stored PEM.
            var cert = await _internalCerts.GetByIdAsync(intId, ct)
                ?? throw new InvalidOperationException($"IssuedCertificate {intId} not found.");

            // An ordinary issued certificate has no EncryptedPfxBase64 —
            // Syvanex TeldaBex never held its private key. Refuse server-push
            // deployment of it here with a clear cause.
            if (string.IsNullOrWhiteSpace(cert.EncryptedPfxBase64))
            {
                throw new InvalidOperationException(
                    $"DeploymentTarget {target.Id} points at an internal CA certificate, which cannot be " +
                    "deployed via server push — Syvanex TeldaBex does not hold its private key. Server-push " +
                    "deployment is for ACME/public certificates and Private Certs only; an ordinary " +
                    "agent/EST/SCEP-issued cert is deployed by the agent that holds the key. Disable or " +
                    "delete this target, or point it at a Private Cert instead.");
            }

            // Private Certs carry the server-generated key — decrypting it,
            // then splitting the PFX, yields PEM material for every target type.
            byte[] pfxBytes;
            try
            {
                // Uses the Private Cert protector; a payload protected under another purpose fails
                // here and is rethrown below.
                var pfxBase64 = _privateCertPfxProtector.Unprotect(cert.EncryptedPfxBase64);
                pfxBytes = Convert.FromBase64String(pfxBase64);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not decrypt stored PFX for IssuedCertificate {Id}", cert.Id);
                throw new InvalidOperationException(
                    $"Private certificate {cert.Id} ({cert.SubjectDn}) has a PFX that could not be " +
                    "decrypted (Data Protection key mismatch or corrupted payload) — cannot deploy. " +
                    "Renew the certificate to re-encrypt the PFX, then retry.", ex);
            }

            if (pfxBytes.Length == 0)
                throw new InvalidOperationException(
                    $"Private certificate {cert.Id} ({cert.SubjectDn}) decrypted to an empty PFX — " +
                    "cannot deploy.");

            // Both extractions parse the same bytes independently with an empty password. Either
            // one throws if the PFX has no certificate with a private key.
            var keyPem = ExtractKeyPem(pfxBytes, string.Empty, cert.Id, cert.SubjectDn);
            var (leafPem, chainPem, fullChainPem) = ExtractLeafAndChainPem(pfxBytes, string.Empty);

            return new CertMaterial(
                CertPem:      leafPem,
                ChainPem:     chainPem,
                FullChainPem: fullChainPem,
                KeyPem:       keyPem,
                PfxBytes:     pfxBytes,
                PfxPassword:  string.Empty,
                Thumbprint:   X509Certificate2.CreateFromPem(leafPem).Thumbprint,
                CommonName:   cert.SubjectDn,
                NotAfter:     cert.NotAfter);
        }

        // Reached only when neither id is set; every caller lets this exception propagate.
        throw new InvalidOperationException($"DeploymentTarget {target.Id} has neither PublicCertificateId nor IssuedCertificateId set.");
    }

    private static (string Leaf, string Chain) SplitPemChain(string fullChainPem)
    {
        // Heuristic: certificate PEM blocks are bounded by -----BEGIN CERTIFICATE----- /
        // -----END CERTIFICATE-----. First block is the leaf, the rest is the chain.
        const string begin = "-----BEGIN CERTIFICATE-----";
        // With no BEGIN marker, the whole text is returned untrimmed as the leaf and the chain is
        // empty.
        var firstIdx = fullChainPem.IndexOf(begin, StringComparison.Ordinal);
        if (firstIdx < 0) return (fullChainPem, string.Empty);

        // The search starts after the first marker, so it finds the start of the second
        // certificate block.
        var secondIdx = fullChainPem.IndexOf(begin, firstIdx + begin.Length, StringComparison.Ordinal);
        // A single certificate block gives a trimmed leaf and an empty chain.
        if (secondIdx < 0) return (fullChainPem.Trim(), string.Empty);

        // Example: three blocks A, B, C give leaf "A" and chain "B" plus "C", each trimmed at the
        // outer ends.
        return (fullChainPem[..secondIdx].Trim(), fullChainPem[secondIdx..].Trim());
    }

    private static string ExtractCn(string subjectDn)
    {
        // Example: "CN=api, O=Ops" splits into "CN=api" and "O=Ops", and "api" is returned. When
        // no part starts with CN=, the whole input is returned unchanged.
        var parts = subjectDn.Split(',').Select(p => p.Trim());
        var cn = parts.FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        return cn is null ? subjectDn : cn[3..];
    }
}
