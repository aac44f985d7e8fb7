/*
 * Provides admin-only routes under /bff/agent-rollout to create, list, read and cancel jobs that
 * push the agent to many machines. Creating a job normalises the host list and takes a credential
 * either from the saved store or from the request. For onboarding it also creates a token capped
 * at one use per host, unpacks the generated zip into a payload stored under the job id, and
 * audits the start. The job is then saved with one row per host, and an inline credential is kept
 * only in the job cache under the job id. Cancelling marks untried hosts as cancelled and, when no
 * host is in flight, closes the job and drops its cached credential and stored payload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Routing;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.AgentRollout;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// Cookie-session endpoints for the remote agent rollout. The browser
/// never receives a host credential back: a job is created, and the console
/// polls the job for its per-host state.
public static class BffAgentRolloutEndpoints
{
    /// Upper bound on the number of machines in one job.
    private const int MaxHostsPerRequest = 500;

    public static void MapBffAgentRolloutEndpoints(this IEndpointRouteBuilder app)
    {
        // The whole group requires teldabex:admin, a different policy from the teldabex:console one
        // used by the installer download routes.
        var group = app.MapGroup("/bff/agent-rollout").RequireAuthorization("teldabex:admin");

        group.MapPost("/jobs", async (
            RolloutJobRequest req,
            IAgentPushTransport transport,
            IAgentRolloutJobRepository jobsRepo,
            IDeploymentCredentialRepository credentialsRepo,
            IPersonalisedInstallerService installers,
            AgentRolloutJobCache cache,
            IAuditRepository audit,
            IDataProtectionProvider dp,
            Microsoft.AspNetCore.Http.HttpContext http,
            CancellationToken ct) =>
        {
            // This check comes first, so an unsupported platform answers 400 before any
            // validation, token or job is created.
            if (!transport.IsSupported)
                return Microsoft.AspNetCore.Http.Results.Problem(
                    statusCode: 400, title: "Not supported on this platform");

            // The host count is taken after normalisation. For example, [" a ", "A", ""] is one
            // host, so duplicates and blanks do not count toward the 500 limit.
            var hosts = NormaliseHosts(req.Hosts);
            if (hosts.Count == 0)
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "No machines supplied." });
            if (hosts.Count > MaxHostsPerRequest)
                return Microsoft.AspNetCore.Http.Results.BadRequest(
                    new { error = $"At most {MaxHostsPerRequest} machines per job." });

            // The named credential wins; the inline pair is for one-off use.
            AgentPushCredential credential;
            if (req.CredentialId is { } savedId)
            {
                // The repository result goes straight to DecryptSaved, and any null that comes
                // back ends in a 400 rather than a 404.
                credential = AgentRolloutCredentialResolver.DecryptSaved(
                    await credentialsRepo.GetByIdAsync(savedId, ct), dp)!;
                if (credential is null)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(
                        new { error = "credentialId must refer to a saved Windows credential." });
            }
            else if (!string.IsNullOrWhiteSpace(req.Username) && !string.IsNullOrWhiteSpace(req.Password))
            {
                credential = new AgentPushCredential(req.Username, req.Password!);
            }
            else
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(
                    new { error = "Supply either a saved credentialId, or a username and password." });
            }

            var actor = http.User.Identity?.Name ?? "admin";
            // InlineCredential is true exactly when no credentialId was sent, and that flag alone
            // decides whether the credential is cached further down.
            var job = new AgentRolloutJob
            {
                Mode = req.Mode,
                ActorIdentity = actor,
                CredentialId = req.CredentialId,
                InlineCredential = req.CredentialId is null,
                TotalHosts = hosts.Count,
            };
            foreach (var host in hosts)
                job.Hosts.Add(new AgentRolloutJobHost { Host = host });

            // Onboard builds its bundle now, while we know the host count; the
            // token is sized to it, so nothing stays redeemable beyond the run.
            if (req.Mode == AgentRolloutJobMode.Onboard)
            {
                PersonalisedInstallerResult bundle;
                try
                {
                    // Validity is one day and the use cap equals the host count, so 40 hosts give
                    // a token good for at most 40 enrolments; the label records who started the
                    // rollout.
                    bundle = await installers.CreateAsync(
                        new PersonalisedInstallerRequest("Agent rollout by " + actor, 1, hosts.Count,
                            req.ReplaceIdentity), actor, ct);
                }
                catch (PersonalisedInstallerException ex)
                {
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message });
                }

                // The finally block deletes the temporary zip whether or not reading succeeded. A
                // bundle without an MSI or XML entry throws InvalidOperationException, which is
                // not caught here.
                AgentPushPayload payload;
                try
                {
                    payload = ReadBundle(bundle);
                }
                finally
                {
                    try { if (File.Exists(bundle.FilePath)) File.Delete(bundle.FilePath); }
                    catch { /* temp sweep reclaims it */ }
                }

                // The payload is stored under the job id before the job is saved, and the token
                // prefix on the job is returned in the detail response.
                AgentRolloutPayloadStore.Write(job.Id, payload);
                job.InstallTokenPrefix = bundle.TokenPrefix;

                // In this handler only onboarding jobs are audited, against the token's id, and
                // the text lists every normalised host.
                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "AgentRollout.Started",
                    ActorIdentity = actor,
                    ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                    ResourceType = nameof(AgentInstallToken),
                    ResourceId = bundle.TokenId,
                    Description = $"Agent rollout job to {hosts.Count} machine(s): " +
                                  $"{string.Join(", ", hosts)}. " +
                                  $"Scoped token '{bundle.TokenPrefix}…' (max {bundle.MaxUses} enrolment(s)).",
                }, ct);
            }

            // The inline credential goes only into the cache under the job id; the job object
            // itself is given just CredentialId and the InlineCredential flag, with no username or
            // password.
            if (job.InlineCredential) cache.SetInlineCredential(job.Id, credential);
            await jobsRepo.AddAsync(job, ct);
            await jobsRepo.SaveAsync(ct);

            return Microsoft.AspNetCore.Http.Results.Ok(MapJobDetail(job));
        });

        group.MapGet("/jobs", async (
            int? take, IAgentRolloutJobRepository jobsRepo, CancellationToken ct) =>
        {
            // Without a take query value the 50 most recent jobs are returned; a given value is
            // passed to the repository unchanged.
            var jobs = await jobsRepo.GetRecentAsync(take ?? 50, ct);
            return Microsoft.AspNetCore.Http.Results.Ok(jobs.Select(MapJobSummary));
        });

        group.MapGet("/jobs/{id:guid}", async (
            Guid id, IAgentRolloutJobRepository jobsRepo, CancellationToken ct) =>
        {
            var job = await jobsRepo.GetByIdAsync(id, ct);
            return job is null
                ? Microsoft.AspNetCore.Http.Results.NotFound()
                : Microsoft.AspNetCore.Http.Results.Ok(MapJobDetail(job));
        });

        group.MapPost("/jobs/{id:guid}/cancel", async (
            Guid id,
            IAgentRolloutJobRepository jobsRepo,
            AgentRolloutJobCache cache,
            CancellationToken ct) =>
        {
            var job = await jobsRepo.GetByIdAsync(id, ct);
            if (job is null) return Microsoft.AspNetCore.Http.Results.NotFound();

            // Hosts not yet attempted are marked; the one in flight finishes.
            foreach (var host in job.Hosts.Where(h => h.Status == AgentRolloutHostStatus.Pending))
                host.Status = AgentRolloutHostStatus.Cancelled;

            // If a host is still InProgress the job stays open, and its cached credential and
            // stored payload are kept.
            if (!job.Hosts.Any(h => h.Status == AgentRolloutHostStatus.InProgress))
            {
                // Otherwise the job is closed with status Completed rather than a separate
                // cancelled status. Its cache entry is removed, and for onboarding jobs its stored
                // payload is removed too.
                // Cancelling a job whose hosts have all finished also reaches this branch, but a
                // job that already closed keeps its recorded status and CompletedAt.
                if (job.CompletedAt is null)
                {
                    job.Status = AgentRolloutJobStatus.Completed;
                    job.CompletedAt = DateTime.UtcNow;
                }
                cache.Remove(job.Id);
                if (job.Mode == AgentRolloutJobMode.Onboard)
                    AgentRolloutPayloadStore.Delete(job.Id);
            }

            // The host and job status changes from above are saved together in one call.
            await jobsRepo.SaveAsync(ct);
            return Microsoft.AspNetCore.Http.Results.Ok(MapJobDetail(job));
        });
    }

    // ---- response shapes ----------------------------------------------

    private static object MapJobSummary(AgentRolloutJob job) => new
    {
        id = job.Id,
        mode = job.Mode.ToString(),
        status = job.Status.ToString(),
        actorIdentity = job.ActorIdentity,
        totalHosts = job.TotalHosts,
        doneCount = job.Hosts.Count(h => h.Status is AgentRolloutHostStatus.Succeeded
            or AgentRolloutHostStatus.Failed or AgentRolloutHostStatus.Cancelled),
        createdAt = job.CreatedAt,
        startedAt = job.StartedAt,
        completedAt = job.CompletedAt,
    };

    /// <summary>
    /// Adds the credential source, the token prefix and one row per host with preflight, version,
    /// MSI exit code and enrolment results. Enum statuses are sent as their ToString names.
    /// </summary>
    private static object MapJobDetail(AgentRolloutJob job) => new
    {
        id = job.Id,
        mode = job.Mode.ToString(),
        status = job.Status.ToString(),
        actorIdentity = job.ActorIdentity,
        credentialId = job.CredentialId,
        inlineCredential = job.InlineCredential,
        installTokenPrefix = job.InstallTokenPrefix,
        totalHosts = job.TotalHosts,
        createdAt = job.CreatedAt,
        startedAt = job.StartedAt,
        completedAt = job.CompletedAt,
        hosts = job.Hosts.Select(h => new
        {
            id = h.Id,
            host = h.Host,
            status = h.Status.ToString(),
            preflightStatus = h.PreflightStatus,
            installedVersion = h.InstalledVersion,
            operatingSystem = h.OperatingSystem,
            detail = h.Detail,
            diagnosis = h.Diagnosis,
            msiExitCode = h.MsiExitCode,
            enrolled = h.Enrolled,
            attemptedAt = h.AttemptedAt,
        }),
    };

    /// Pulls the packaged MSI and its configuration file back out of the
    /// personalised-installer zip, for storage under the job.
    private static AgentPushPayload ReadBundle(PersonalisedInstallerResult bundle)
    {
        // The zip is opened read-only. The first entry whose name ends in .msi and the first
        // ending in .xml are used, matched case-insensitively, and any later matches are ignored.
        using var zip = System.IO.Compression.ZipFile.OpenRead(bundle.FilePath);
        var msi = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException("The generated bundle contains no MSI.");
        var cfg = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException("The generated bundle contains no configuration file.");

        // The whole MSI is copied into a byte array, so memory use grows with the installer size.
        using var msiStream = msi.Open();
        using var msiBuffer = new MemoryStream();
        msiStream.CopyTo(msiBuffer);

        using var cfgStream = cfg.Open();
        // StreamReader's default UTF-8 decoding, which detects a byte-order mark, reads the
        // configuration file as a single string.
        using var reader = new StreamReader(cfgStream);

        return new AgentPushPayload(msi.Name, msiBuffer.ToArray(), cfg.Name, reader.ReadToEnd());
    }

    /// Trims, drops empties, and de-duplicates case-insensitively, preserving
    /// the order the operator gave.
    private static List<string> NormaliseHosts(IEnumerable<string>? hosts) =>
        (hosts ?? [])
            .Select(h => h?.Trim() ?? "")
            .Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
