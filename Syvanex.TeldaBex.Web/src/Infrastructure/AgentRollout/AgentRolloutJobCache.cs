/*
 * Keeps one-time push credentials in process memory, keyed by job id. The submitting code stores a
 * credential here. The runner reads it on each tick for the job and removes it when the job
 * finishes.
 */
using System.Collections.Concurrent;
using Syvanex.TeldaBex.Core.Services.AgentRollout;

namespace Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;

/// <summary>
/// In-memory only: an ad-hoc, one-shot credential typed by the operator in the wizard (no DeploymentCredential exists for
/// it) must live only for the duration of that single job, and must never be serialisable into the job's database row.
/// Lost on restart — the job's persisted status reflects whatever was completed before that point.
/// </summary>
public sealed class AgentRolloutJobCache {
    private readonly ConcurrentDictionary<Guid, AgentPushCredential> _inlineCredentials = new();

    /// <summary>
    /// Setting a job id again overwrites its earlier credential.
    /// </summary>
    public void SetInlineCredential(Guid jobId, AgentPushCredential credential)
        => _inlineCredentials[jobId] = credential;

    public bool TryGetInlineCredential(Guid jobId, out AgentPushCredential? credential)
        => _inlineCredentials.TryGetValue(jobId, out credential);

    /// <summary>
    /// Removing a job id that was never stored, or was already removed, does nothing.
    /// </summary>
    public void Remove(Guid jobId)
        => _inlineCredentials.TryRemove(jobId, out _);
}
