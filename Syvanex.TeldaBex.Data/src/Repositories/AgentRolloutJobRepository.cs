/*
 * Reads and stages agent rollout jobs, always loading each job's Hosts collection with it.
 * AddAsync only stages a new job. Nothing reaches the database until SaveAsync, which also commits
 * any edits made to tracked jobs and hosts.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AgentRolloutJobRepository(TeldaBexDbContext db) : IAgentRolloutJobRepository
{
    public Task<AgentRolloutJob?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.AgentRolloutJobs
            .Include(j => j.Hosts)
            .FirstOrDefaultAsync(j => j.Id == id, ct);

    /// <summary>
    /// Returns newest jobs first, at most take of them, with a default of 50.
    /// </summary>
    public async Task<IReadOnlyList<AgentRolloutJob>> GetRecentAsync(int take = 50, CancellationToken ct = default)
        => await db.AgentRolloutJobs
            .Include(j => j.Hosts)
            .OrderByDescending(j => j.CreatedAt)
            .Take(take)
            .ToListAsync(ct);

    /// <summary>
    /// Pending and Running count as active, and the oldest job comes first.
    /// </summary>
    public async Task<IReadOnlyList<AgentRolloutJob>> GetActiveAsync(CancellationToken ct = default)
        => await db.AgentRolloutJobs
            .Include(j => j.Hosts)
            .Where(j => j.Status == AgentRolloutJobStatus.Pending
                     || j.Status == AgentRolloutJobStatus.Running)
            .OrderBy(j => j.CreatedAt)
            .ToListAsync(ct);

    public async Task AddAsync(AgentRolloutJob job, CancellationToken ct = default)
    {
        await db.AgentRolloutJobs.AddAsync(job, ct);
    }

    public Task SaveAsync(CancellationToken ct = default)
        => db.SaveChangesAsync(ct);
}
