/*
 * Pushes a renewed certificate to a load-balancing appliance in one ordered pass: check the target
 * settings, confirm the appliance serial, match the selected Virtual Services against a fresh
 * listing, upload the PKCS#12, rebind and read back, install chain certificates, set the admin
 * certificate, prune superseded certificates, then probe what is really served. Every hard failure
 * returns a failed result at once, so pruning only runs after binding and the admin assignment
 * have been confirmed. One set of prune candidates gathers the previous admin certificate,
 * identifiers displaced by rebinding, and same-family identifiers, and only the prune step uses
 * it. Softer outcomes build up in one notes buffer that the success result returns.
 */
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to a KEMP LoadMaster through its API.
///
/// Target kinds — a target can drive two independent things:
///   * Virtual Services — select one or more by address, port and protocol; (re)bind the certificate onto them,
///     keeping any other certificate already bound there.
///   * The management interface (WUI/API) — a LoadMaster's admin certificate is separate from every Virtual
///     Service's binding.
///
/// Strategy:
///   * <see cref="KempDeploymentStrategy.RotateAndRebind"/>: upload the certificate under a new identifier, rebind it,
///     and optionally remove its previous same-family certificates once nothing binds them.
///   * <see cref="KempDeploymentStrategy.InPlace"/>: overwrite the identifier already bound on the Virtual Service(s)
///     with <c>replace=1</c>.
/// </summary>
internal sealed class KempLoadMasterExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<KempLoadMasterExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.KempLoadMaster;

    public KempLoadMasterExecutor(IDataProtectionProvider dp, ILogger<KempLoadMasterExecutor> logger)
    {
        // The purpose string isolates this protector, so data protected under any other purpose
        // string cannot be unprotected with it. The same string must be used wherever the stored
        // credentials were protected.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    /// <summary>
    /// Returns a result for every outcome instead of throwing. Settings problems are rejected
    /// before any network call, and any exception from the appliance steps is turned into a failed
    /// result by the catch clauses at the end.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        KempLoadMasterDeploymentConfig cfg;
        try
        {
            // A malformed ConfigJson ends the run here, and the parser's message is shown to the
            // user.
            cfg = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex)
        {
            return Fail($"Invalid config JSON: {ex.Message}");
        }

        if (!cfg.ApplyToVirtualServices && !cfg.ApplyToManagement)
            return Fail("This target would apply the certificate to nothing — enable the Virtual Services scope, the management (WUI/API) scope, or both.");
        // With the Virtual Services scope on, an empty selection is refused now, because the later
        // code would otherwise bind nothing and still report success.
        if (cfg.ApplyToVirtualServices && cfg.SelectedVirtualServices.Count == 0)
            return Fail("No Virtual Services selected — configure the target and pull/select at least one SSL Virtual Service.");
        // This combination is refused before connecting: replacing the admin certificate changes
        // the certificate the pinned API connection expects, so every later run against this
        // target would fail.
        if (cfg.ApplyToManagement && cfg.TlsMode == KempTlsMode.Pinned)
            return Fail("The management (WUI/API) scope cannot be combined with certificate pinning: replacing the admin certificate is what invalidates the "
                + "pinned thumbprint, and the API shares the management port, so the next deployment would fail. Use 'Skip validation' for the first management "
                + "deployment — the appliance is still serving its untrusted factory certificate at that point, so system trust cannot connect yet, and the "
                + "appliance serial is still checked before every deploy — then switch this target to 'System trust', which validates properly and keeps working "
                + "through every later renewal. Or leave the management scope off and keep pinning for a Virtual-Services-only target.");

        try
        {
            // The client is disposed when the try block exits, on both success and early-return
            // paths. It receives the protector along with the settings.
            using var kemp = KempClient.FromConfig(cfg, _protector);
            var notes = new StringBuilder();

            // ---- Identity check --------------------------------------------
            if (!string.IsNullOrWhiteSpace(cfg.ApplianceSerial))
            {
                // A mismatch aborts the deployment, and so does a blank or missing reading.
                var serial = await kemp.GetParamAsync("serialnumber", ct);
                if (string.IsNullOrWhiteSpace(serial) || !serial.Equals(cfg.ApplianceSerial, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail($"Appliance serial mismatch — expected '{cfg.ApplianceSerial}' but {cfg.Host} " +
                                $"reported '{serial}'. Aborting so the deployment can't target the wrong appliance.");
                }
            }

            // ---- Find selected VSs that still exist ------------------------
            var bindable = new List<(KempSelectedVirtualService Sel, KempVirtualService Vs)>();
            // Selections that no longer match anything are collected here rather than failing.
            // They are reported as skipped once the chain step has run.
            var missing = new List<string>();
            if (cfg.ApplyToVirtualServices)
            {
                var list = await kemp.ListVirtualServicesAsync(ct);
                foreach (var sel in cfg.SelectedVirtualServices)
                {
                    // Several Virtual Services can share the same address and port and differ only by protocol,
                    // so match on all three.
                    var vs = list.FirstOrDefault(v => v.Address.Equals(sel.Address, StringComparison.OrdinalIgnoreCase)
                                                   && v.Port == sel.Port
                                                   && v.Protocol.Equals(sel.Protocol, StringComparison.OrdinalIgnoreCase)
                                                   && !v.IsSubVs);
                    // Sub-services are excluded from matching, so a selection is matched only to a
                    // top-level service with the same address, port and protocol.
                    if (vs is null) missing.Add($"{sel.NickName ?? sel.Address}:{sel.Port}/{sel.Protocol}");
                    else bindable.Add((sel, vs));
                }
                // The run fails only when every selection is missing. For example, if two of three
                // selections still exist, both are bound and the third is noted as skipped.
                if (bindable.Count == 0)
                    return Fail($"None of the selected Virtual Services still exist on {cfg.Host} (looked for: {string.Join(", ", missing)}).");
            }

            // ---- What the management interface is bound to before we touch it -
            var pruneCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Binding plans are keyed by the service's slot index, so the read-back check can
            // compare each service with the list it was meant to receive.
            var plans = new Dictionary<int, KempDeploymentHelpers.BindingPlan>();
            string? priorAdmin = null;
            if (cfg.ApplyToManagement)
            {
                // The admin binding is read before anything changes, so the success note can name
                // the previous value and that certificate becomes a prune candidate.
                priorAdmin = await kemp.GetAdminCertificateAsync(ct);
                if (priorAdmin is not null) pruneCandidates.Add(priorAdmin);
            }

            // ---- Build the PKCS#12 presented to the appliance --------------
            byte[] pfx;
            string password;
            // The helper produces both the container bytes and the password that protects it. Both
            // are passed on every upload call.
            try { pfx = KempDeploymentHelpers.BuildDeploymentPfx(material, out password); }
            catch (Exception ex) { return Fail(ex.Message); }

            // ---- Uploading the certificate ---------------------------------
            string deployedId;
            // InPlace is rejected here, after the PKCS#12 has been built, when the Virtual
            // Services scope is off, because it can only reuse an identifier that a service
            // already holds.
            if (cfg.Strategy == KempDeploymentStrategy.InPlace)
            {
                if (!cfg.ApplyToVirtualServices)
                    return Fail("The InPlace strategy overwrites the identifier the selected Virtual Services already share, so it needs the Virtual Services scope enabled. "
                                + "Use RotateAndRebind for a management-only target.");
                // CertFile holds space-separated identifiers. The first token of the first service
                // that has any is used. For example, services with "" and "certA certB" yield
                // "certA".
                deployedId = bindable.Select(r => r.Vs.CertFile.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
                                     .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id))
                             ?? "";
                if (string.IsNullOrWhiteSpace(deployedId))
                    return Fail("InPlace strategy requires the selected Virtual Service(s) to already have a certificate bound; none found. Use RotateAndRebind instead.");
                // Overwriting the existing identifier keeps every current binding pointing at it,
                // which is why the rebind block below is skipped for InPlace.
                await kemp.AddCertificateAsync(deployedId, pfx, password, replace: true, ct);
                notes.Append($"Overwrote certificate '{deployedId}' in place (replace=1). ");
            }
            else
            {
                deployedId = KempDeploymentHelpers.GenerateIdentifier(cfg, material);
                // A rerun that generates the same identifier overwrites the earlier upload instead
                // of failing.
                await UploadWithIdempotencyAsync(kemp, deployedId, pfx, password, ct);
                notes.Append($"Uploaded certificate '{deployedId}'. ");
            }

            // ---- Bind onto each selected Virtual Service -------------------
            if (cfg.Strategy != KempDeploymentStrategy.InPlace && cfg.ApplyToVirtualServices)
            {
                var failed = new List<string>();
                var planNotes = new List<string>();
                foreach (var (sel, vs) in bindable)
                {
                    var ids = vs.CertFile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var plan = KempDeploymentHelpers.PlanBinding(ids, deployedId);
                    // The plan is stored before the bind call, so the read-back check below can
                    // use it whenever the run gets that far.
                    plans[vs.Index] = plan;
                    // Plan notes are reported whether or not the bind call succeeds.
                    if (plan.Note is not null) planNotes.Add($"{sel.NickName ?? sel.Address}:{sel.Port} {plan.Note}");
                    try
                    {
                        await kemp.BindCertificateAsync(vs.Index, string.Join(' ', plan.NewList), ct);
                        // Displaced identifiers become prune candidates only after their service
                        // has been rebound successfully.
                        foreach (var r in plan.Replaced) pruneCandidates.Add(r);
                    }
                    catch (Exception ex) { failed.Add($"{sel.NickName ?? sel.Address}:{sel.Port} ({ex.Message})"); }
                }
                if (planNotes.Count > 0) notes.Append($"Note: {string.Join("; ", planNotes)}. ");
                // Any bind failure stops the run here, before the chain, management and prune
                // steps, so no certificate is deleted after a partial rebind.
                if (failed.Count > 0)
                    return Fail($"Certificate uploaded as '{deployedId}' but rebinding failed for: {string.Join("; ", failed)}.");

                // ---- Confirm the binding actually landed -------------------
                // Never report success on the write alone; read each VS back.
                var after = await kemp.ListVirtualServicesAsync(ct);
                // The read-back flags a service if it has vanished, does not list the new
                // identifier, or lacks any identifier in its planned list. For example, a plan of
                // "old2 new" against a reported "new" counts as a failure.
                var verifyFailed = bindable
                    .Where(r =>
                    {
                        // Look the row up by its slot index, falling back to its address and port.
                        var vs = after.FirstOrDefault(v => v.Index == r.Vs.Index)
                                 ?? after.FirstOrDefault(v => v.Address.Equals(r.Sel.Address, StringComparison.OrdinalIgnoreCase) && v.Port == r.Sel.Port);
                        // A service that cannot be found in the fresh listing counts as not
                        // rebound.
                        if (vs is null) return true;
                        var have = vs.CertFile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        return !have.Contains(deployedId, StringComparer.OrdinalIgnoreCase)
                               || plans[r.Vs.Index].NewList.Any(id => !have.Contains(id, StringComparer.OrdinalIgnoreCase));
                    })
                    .Select(r => $"{r.Sel.NickName ?? r.Sel.Address}:{r.Sel.Port}").ToList();
                if (verifyFailed.Count > 0)
                    return Fail($"Rebind did not take on: {string.Join(", ", verifyFailed)} (LoadMaster still reports the old certificate).");


                notes.Append($"Rebound {bindable.Count} Virtual Service(s). ");
            }

            // ---- Trust chain -------------------------------------------------
            // Install the intermediate certificates so the appliance can present the full chain.
            var intermediates = KempDeploymentHelpers.IntermediatesOf(material);
            // Chain installation never fails the deployment. Each intermediate ends up as added,
            // already present, or not added, and each group is reported in the notes.
            if (intermediates.Count > 0)
            {
                var added = new List<string>();
                var present = new List<string>();
                var failedToAdd = new List<string>();
                var storeReadFailure = "";
                HashSet<string> installed;
                try
                {
                    // Names are compared without regard to case, which matches how the rest of the
                    // file compares identifiers.
                    installed = new HashSet<string>(await kemp.ListIntermediatesAsync(ct), StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    // If the store cannot be listed, every intermediate is attempted. The listing
                    // error is added only to the not-added note, to explain those failures.
                    installed = [];
                    storeReadFailure = $" (could not list the store: {ex.Message})";
                }
                foreach (var (id, pem) in intermediates)
                {
                    // Match on the intermediate's name.
                    if (installed.Contains(id)) { present.Add(id); continue; }
                    // The PEM text is sent as its ASCII bytes.
                    try { await kemp.AddIntermediateAsync(id, System.Text.Encoding.ASCII.GetBytes(pem), ct); added.Add(id); }
                    catch (KempApiException kex) when (kex.Message.Contains("exist", StringComparison.OrdinalIgnoreCase))
                    {
                        // Lost a race with another deployment adding the same name — already present is the goal.
                        present.Add(id);
                    }
                    catch (Exception ex) { failedToAdd.Add($"{id} ({ex.Message})"); }
                }
                if (added.Count > 0) notes.Append($"Added intermediate certificate(s): {string.Join(", ", added)}. ");
                if (present.Count > 0) notes.Append($"Intermediate certificate(s) already present: {string.Join(", ", present)}. ");
                if (failedToAdd.Count > 0)
                    notes.Append($"Could not add intermediate certificate(s): {string.Join("; ", failedToAdd)}{storeReadFailure}. ");
            }

            // Services that were skipped are reported even when the rest of the run succeeded.
            if (missing.Count > 0) notes.Append($"Skipped {missing.Count} VS no longer present: {string.Join(", ", missing)}. ");

            // ---- Management interface ---------------------------------------
            if (cfg.ApplyToManagement)
            {
                // The admin certificate is always set to the deployed identifier. Under InPlace
                // that is the identifier taken from the bound services.
                await kemp.SetAdminCertificateAsync(deployedId, ct);
                var now = await kemp.GetAdminCertificateAsync(ct);
                // The comparison ignores case. If the read-back is null, meaning no admin
                // certificate is assigned, the run fails.
                if (!string.Equals(now, deployedId, StringComparison.OrdinalIgnoreCase))
                {
                    // The admin certificate is a single global setting; an assignment that the appliance accepts
                    // but ignores reads back as unchanged.
                    return Fail($"Certificate '{deployedId}' was uploaded, but the appliance's administrative " +
                                $"certificate still reads '{now ?? "(none assigned)"}' after being set. " +
                                $"The management interface is unchanged.");
                }
                // A successful assignment is reported together with the previous value that was
                // captured before any change.
                notes.Append(priorAdmin is null
                    ? $"Set the management (WUI/API) certificate to '{deployedId}' (was unassigned). "
                    : $"Set the management (WUI/API) certificate to '{deployedId}' (was '{priorAdmin}'). ");
            }

            // ---- Prune superseded renewals ----------------------------------
            if (cfg.PruneSupersededCertificate && cfg.Strategy != KempDeploymentStrategy.InPlace)
            {
                try
                {
                    // Every other identifier of the same family as the new one becomes a
                    // candidate. If listing fails, the candidates are only the previous admin
                    // certificate and the identifiers displaced by rebinding.
                    var family = KempDeploymentHelpers.Family(deployedId);
                    foreach (var id in await kemp.ListCertificatesAsync(ct))
                    {
                        if (!id.Equals(deployedId, StringComparison.OrdinalIgnoreCase)
                            && KempDeploymentHelpers.Family(id) == family)
                            pruneCandidates.Add(id);
                    }
                }
                catch { /* can't enumerate → can't know what's safe to prune; leave everything */ }

                var pruned = new List<string>();
                var stillInUse = new List<string>();
                var notDeleted = new List<string>();
                // The new identifier is excluded here, so this loop never deletes the certificate
                // that was just deployed.
                foreach (var id in pruneCandidates.Where(i => !i.Equals(deployedId, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // A false return is reported as the certificate still being bound to a
                        // Virtual Service. An exception is recorded for that identifier and does
                        // not stop the loop.
                        if (await kemp.DeleteCertificateAsync(id, ct)) pruned.Add(id);
                        else stillInUse.Add(id);
                    }
                    catch (Exception ex) { notDeleted.Add($"{id} ({ex.Message})"); }
                }
                if (pruned.Count > 0) notes.Append($"Pruned superseded certificate(s): {string.Join(", ", pruned)}. ");
                if (stillInUse.Count > 0) notes.Append($"Left {string.Join(", ", stillInUse)} in place (still bound to a Virtual Service). ");
                if (notDeleted.Count > 0) notes.Append($"Could not prune {string.Join("; ", notDeleted)}. ");
            }

            // ---- Verify the EXACT certificate we uploaded is now being served.
            // Probe the appliance directly and compare thumbprints instead of trusting the configuration.
            var verifySni = KempDeploymentHelpers.VerificationSni(material.CommonName);
            // bindable is empty when the Virtual Services scope is off, so no probes run.
            var verified = 0;
            var unverified = new List<string>();
            foreach (var (sel, _) in bindable)
            {
                try
                {
                    var served = await DeploymentTlsProbe.GetServedCertificateAsync(sel.Address, sel.Port, verifySni, ct);
                    // A null probe result or a non-matching thumbprint counts as unverified.
                    // Served thumbprints are shortened to twelve characters for display.
                    if (served?.Matches(material.Thumbprint) == true) verified++;
                    else unverified.Add($"{sel.Address}:{sel.Port} served {(served is null ? "no cert" : served.ForDisplay(material.Thumbprint)[..12] + "…")}");
                }
                catch (Exception ex) { unverified.Add($"{sel.Address}:{sel.Port} ({ex.Message})"); }
            }
            if (cfg.ApplyToVirtualServices)
            {
                // Data-path checks only add notes and never fail the deployment. A single verified
                // service is enough for the verified note, for example 1/3.
                if (verified > 0) notes.Append($"Data-path verified on {verified}/{bindable.Count} VS. ");
                else notes.Append($"Config applied but data-path verification did not observe the new certificate ({string.Join("; ", unverified)}). "
                                  + "This can be normal for SNI/multi-cert VSs — verify manually. ");
            }
            if (cfg.ApplyToManagement)
            {
                try
                {
                    // The management probe uses the configured host both as the address to connect
                    // to and as the SNI name.
                    var served = await DeploymentTlsProbe.GetServedCertificateAsync(cfg.Host, cfg.Port, cfg.Host, ct);
                    notes.Append(served?.Matches(material.Thumbprint) == true
                        ? $"Management interface {cfg.Host}:{cfg.Port} is serving the new certificate. "
                        : $"Management certificate set, but {cfg.Host}:{cfg.Port} is serving " +
                          $"{(served is null ? "no certificate" : served.ForDisplay(material.Thumbprint)[..12] + "…")} — the WUI may need a moment, " +
                          "or a service restart, to pick it up. ");
                }
                catch (Exception ex)
                {
                    notes.Append($"Management certificate set, but probing {cfg.Host}:{cfg.Port} failed ({ex.Message}). ");
                }
            }

            // By this point every hard check has passed. Any remaining problems are carried only
            // in the notes.
            _logger.LogInformation("Kemp deployment to {Host} succeeded: {Notes}", cfg.Host, notes.ToString());
            // The notes go into the result's third field. The error slot stays null on success.
            return new ExecutorResult(true, null, notes.ToString());
        }
        catch (KempAuthException ex) { return Fail($"Authentication failed: {ex.Message}"); }
        catch (KempApiException ex) { return Fail($"LoadMaster API error: {ex.Message}"); }
        catch (Exception ex) { _logger.LogError(ex, "Kemp deployment to {Host} failed", cfg.Host); return Fail($"Kemp deployment failed: {ex.Message}"); }
    }

    /// <summary>If the identifier already exists, overwrite it with replace=1.</summary>
    private static async Task UploadWithIdempotencyAsync(KempClient client, string id, byte[] pfx, string pwd, CancellationToken ct)
    {
        // Uploads with replace off first. Only an API error whose message contains "already
        // exists" triggers a second upload with replace on. Any other error reaches the caller's
        // catch clauses.
        try
        {
            await client.AddCertificateAsync(id, pfx, pwd, replace: false, ct);
        }
        catch (KempApiException ex) when (ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            await client.AddCertificateAsync(id, pfx, pwd, replace: true, ct);
        }
    }

    /// <summary>
    /// Every failure path builds its result through this helper, which marks the result
    /// unsuccessful and carries the message.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg);
}
