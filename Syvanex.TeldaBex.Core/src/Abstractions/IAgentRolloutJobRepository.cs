/*
 * Tracks agent rollout jobs: by id, the most recent (50 by default), or the still-active ones.
 * AddAsync registers a new job. SaveAsync takes no argument, so it persists pending changes to
 * jobs added or loaded through this repository.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAgentRolloutJobRepository
{
    Task<AgentRolloutJob?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<AgentRolloutJob>> GetRecentAsync(int take = 50, CancellationToken ct = default);
    Task<IReadOnlyList<AgentRolloutJob>> GetActiveAsync(CancellationToken ct = default);
    Task AddAsync(AgentRolloutJob job, CancellationToken ct = default);
    Task SaveAsync(CancellationToken ct = default);
}
