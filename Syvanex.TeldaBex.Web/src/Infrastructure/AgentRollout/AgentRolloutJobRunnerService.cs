/*
 * Runs agent rollout jobs in the background. Each tick opens a fresh DI scope, loads the active
 * jobs and handles them one after another. For each job it resolves one credential and, in install
 * mode, the installer payload. It then takes up to three pending hosts, either running a preflight
 * check or installing and waiting for the machine to register. It saves after every job. A job is
 * finalized once all its hosts are terminal, which also drops its inline credential and its
 * payload files.
 */
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.AgentRollout;

namespace Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;

/// <summary>
/// Processes bulk agent-push jobs: every tick, finds active jobs and works through their pending hosts a small batch at a
/// time, so no single tick blocks long enough to starve shutdown or other background work on the same host. Runs off an
/// <see cref="IServiceScopeFactory"/> because DbContext and the push transport are scoped — a hosted service is a
/// singleton, so it can't inject them directly.
/// <para>
/// Runs <b>in-process</b>: installer payloads are read back from this host's temp folder via
/// <see cref="AgentRolloutPayloadStore"/>.
/// </para>
/// </summary>
public sealed class AgentRolloutJobRunnerService : BackgroundService {
    /// <summary>
    /// This is the pause between ticks, measured from the end of one tick, so a slow tick pushes
    /// the next one back rather than overlapping it.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This caps each job at three hosts per tick, so ten pending hosts take four ticks. One
    /// install host can wait up to about 90 seconds for registration, on top of the install time
    /// itself.
    /// </summary>
    private const int HostsPerJobPerTick = 3;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AgentRolloutJobCache _cache;
    private readonly ILogger<AgentRolloutJobRunnerService> _logger;

    public AgentRolloutJobRunnerService(IServiceScopeFactory scopeFactory, AgentRolloutJobCache cache, ILogger<AgentRolloutJobRunnerService> logger) {
        _scopeFactory = scopeFactory;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation is swallowed in both try blocks, and the loop condition then ends the service.
    /// Any other error is logged, and the next tick starts from a new scope.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        while (!stoppingToken.IsCancellationRequested) {
            try {
                await RunOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) {
            }
            catch (Exception ex) {
                _logger.LogError(ex, "AgentRolloutJobRunner: unexpected error; will retry next tick.");
            }
            try {
                await Task.Delay(TickInterval, stoppingToken);
            }
            catch (OperationCanceledException) {
            }
        }
    }

    private async Task RunOnceAsync(CancellationToken ct) {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var jobs = scope.ServiceProvider.GetRequiredService<IAgentRolloutJobRepository>();
        var credentials = scope.ServiceProvider.GetRequiredService<IDeploymentCredentialRepository>();
        var transport = scope.ServiceProvider.GetRequiredService<IAgentPushTransport>();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditRepository>();
        var dp = scope.ServiceProvider.GetRequiredService<IDataProtectionProvider>();

        // Jobs run one at a time, so a long install job holds back every later job in the list
        // until its batch is done.
        var active = await jobs.GetActiveAsync(ct);
        foreach (var job in active) {
            ct.ThrowIfCancellationRequested();
            await ProcessJobAsync(job, jobs, credentials, transport, devices, audit, dp, ct);
        }
    }

    private async Task ProcessJobAsync(AgentRolloutJob job, IAgentRolloutJobRepository jobs, IDeploymentCredentialRepository credentials, IAgentPushTransport transport, IDeviceRepository devices, IAuditRepository audit, IDataProtectionProvider dp, CancellationToken ct) {
        // Only Pending hosts are picked; Probing, Completed, Failed and Skipped hosts are left
        // alone. A job with nothing pending is only checked for completion and saved.
        var pending = job.Hosts.Where(h => h.Status == AgentRolloutHostStatus.Pending).Take(HostsPerJobPerTick).ToList();
        if (pending.Count == 0) {
            FinalizeIfDone(job);
            await jobs.SaveAsync(ct);
            return;
        }

        // Resolved once per job, not per host: the same credential applies to every machine in the job.
        AgentPushCredential? credential = null;
        // A saved credential id takes precedence over the inline flag. The inline credential lives
        // only in the cache, so after a restart TryGetInlineCredential fails and the job falls
        // through to the failure branch.
        if (job.CredentialId is { } savedId) {
            var saved = await credentials.GetByIdAsync(savedId, ct);
            credential = AgentRolloutCredentialResolver.DecryptSaved(saved, dp);
        }
        else if (job.InlineCredential && _cache.TryGetInlineCredential(job.Id, out var inline)) {
            credential = inline;
        }
        // Without a credential, every pending or probing host is failed with a message that fits
        // the credential source, and the job is finalized in the same pass.
        if (credential is null) {
            FailRemainingHosts(job, job.InlineCredential
                ? "The credential typed once for this job is only held in memory and was lost when the server restarted. Resubmit with a saved credential for a job that needs to survive a restart."
                : "The saved credential for this job could not be decrypted or is no longer a Windows credential.");
            FinalizeIfDone(job);
            await jobs.SaveAsync(ct);
            return;
        }

        AgentPushPayload? payload = null;
        // Only install mode needs the payload. In preflight mode it stays null, which is why the
        // install branch below uses the null-forgiving operator.
        if (job.Mode == AgentRolloutJobMode.Install) {
            payload = AgentRolloutPayloadStore.Read(job.Id);
            if (payload is null) {
                FailRemainingHosts(job, "The installer payload for this job is no longer on disk (it may have been cleaned up after a restart). Resubmit the job.");
                FinalizeIfDone(job);
                await jobs.SaveAsync(ct);
                return;
            }
        }

        // StartedAt is set only on the first batch that reaches the hosts. A job that fails on its
        // credential or payload goes from Queued straight to Completed without a StartedAt.
        if (job.Status == AgentRolloutJobStatus.Queued) {
            job.Status = AgentRolloutJobStatus.Running;
            job.StartedAt = DateTime.UtcNow;
        }

        foreach (var host in pending) {
            ct.ThrowIfCancellationRequested();
            // Probing marks the host as in progress. FailRemainingHosts also treats Probing as
            // unfinished.
            host.Status = AgentRolloutHostStatus.Probing;
            if (job.Mode == AgentRolloutJobMode.Preflight) {
                await ProcessPreflightHostAsync(host, transport, credential, ct);
            }
            else {
                await ProcessInstallHostAsync(job, host, transport, credential, payload!, devices, audit, ct);
            }
            host.AttemptedAt = DateTime.UtcNow;
        }

        FinalizeIfDone(job);
        // A single save covers the host changes, the job status and any audit entries from this
        // batch. Cancellation thrown inside the loop skips this save.
        await jobs.SaveAsync(ct);
    }

    private static async Task ProcessPreflightHostAsync(AgentRolloutJobHost host, IAgentPushTransport transport, AgentPushCredential credential, CancellationToken ct) {
        var preflight = await transport.PreflightAsync(host.Host, credential, ct);
        // A preflight always marks the host Completed, whatever the preflight status was. That
        // outcome is kept as text in PreflightStatus.
        host.Status = AgentRolloutHostStatus.Completed;
        host.PreflightStatus = preflight.Status.ToString();
        host.InstalledVersion = preflight.InstalledVersion;
        host.OperatingSystem = preflight.OperatingSystem;
        host.Detail = preflight.Detail;
        host.Diagnosis = preflight.Diagnosis;
    }

    private static async Task ProcessInstallHostAsync(AgentRolloutJob job, AgentRolloutJobHost host, IAgentPushTransport transport, AgentPushCredential credential, AgentPushPayload payload, IDeviceRepository devices, IAuditRepository audit, CancellationToken ct) {
        var result = await transport.InstallAsync(host.Host, credential, payload, ct);

        // Only a successful install waits for registration. A failed install skips the wait and
        // marks the host Failed at once.
        var enrolled = result.Succeeded && await WaitForEnrolmentAsync(devices, host.Host, ct);

        host.Status = enrolled ? AgentRolloutHostStatus.Completed : AgentRolloutHostStatus.Failed;
        host.MsiExitCode = result.MsiExitCode;
        host.InstalledVersion = result.InstalledVersion;
        host.Diagnosis = result.Diagnosis;
        host.Enrolled = enrolled;
        // The extra sentence is added only when the install succeeded but no matching device
        // appeared within the wait.
        host.Detail = enrolled
            ? result.Detail
            : result.Succeeded
                ? result.Detail + " The installer succeeded but the machine has not registered with this server yet — check the agent's log on the target."
                : result.Detail;
        // One audit entry is written per installed host. Preflight hosts get no audit entry.
        await audit.AddAsync(new AuditLogEntry {
            EventType = enrolled ? "AgentRollout.Succeeded" : "AgentRollout.Failed",
            ActorIdentity = job.ActorIdentity,
            ResourceType = "AgentRolloutMachine",
            Description = $"{host.Host}: {(enrolled ? "installed and enrolled" : result.Detail)}"
        }, ct);
    }

    /// <summary>The agent may enrol under its short hostname or FQDN, so match on the short name standing in for either.</summary>
    private static async Task<bool> WaitForEnrolmentAsync(IDeviceRepository devices, string host, CancellationToken ct) {
        // Matches on the first label only. A target of "app1.example.org" becomes "app1" and
        // matches a device whose Fqdn is "app1" or "APP1.other.example.org".
        var shortName = host.Split('.')[0];
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline) {
            // The delay comes before each check, so the first check is after 5 seconds, and at
            // most about 18 checks run before the 90-second deadline. Cancellation here throws out
            // of the whole tick.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            var all = await devices.GetAllAsync(ct);
            if (all.Any(d => d.Fqdn.Split('.')[0].Equals(shortName, StringComparison.OrdinalIgnoreCase))) {
                return true;
            }
        }
        return false;
    }

    private static void FailRemainingHosts(AgentRolloutJob job, string message) {
        foreach (var host in job.Hosts.Where(h => h.Status is AgentRolloutHostStatus.Pending or AgentRolloutHostStatus.Probing)) {
            host.Status = AgentRolloutHostStatus.Failed;
            host.Detail = message;
            host.AttemptedAt = DateTime.UtcNow;
        }
    }

    private void FinalizeIfDone(AgentRolloutJob job) {
        // Any Pending or Probing host keeps the job open. A job with no hosts counts as done at
        // once, because All is true on an empty list.
        if (!job.Hosts.All(h => h.Status is AgentRolloutHostStatus.Completed or AgentRolloutHostStatus.Failed or AgentRolloutHostStatus.Skipped)) {
            return;
        }
        // Only Queued or Running move to Completed. Any other job status is kept, but CompletedAt
        // is still stamped and the cleanup below still runs.
        if (job.Status is AgentRolloutJobStatus.Queued or AgentRolloutJobStatus.Running) {
            job.Status = AgentRolloutJobStatus.Completed;
        }
        job.CompletedAt = DateTime.UtcNow;
        _cache.Remove(job.Id);
        if (job.Mode == AgentRolloutJobMode.Install) {
            AgentRolloutPayloadStore.Delete(job.Id);
        }
    }
}
