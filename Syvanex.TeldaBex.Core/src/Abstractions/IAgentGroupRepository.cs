/*
 * Storage for agent groups and their rules. Groups can be read with or without their rules loaded,
 * and rules have their own save, update, delete and get calls, so a rule can change without
 * rewriting its group.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAgentGroupRepository
{
    Task<IReadOnlyList<AgentGroup>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Same listing as GetAllAsync, but each group comes back with its rules, for callers that
    /// evaluate or display them.
    /// </summary>
    Task<IReadOnlyList<AgentGroup>> GetAllWithRulesAsync(CancellationToken ct = default);
    Task<AgentGroup?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<AgentGroup?> GetByIdWithRulesAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(AgentGroup group, CancellationToken ct = default);
    Task UpdateAsync(AgentGroup group, CancellationToken ct = default);
    Task DeleteAsync(AgentGroup group, CancellationToken ct = default);

    /// <summary>
    /// Rules are persisted separately from the group that owns them. Adding a rule therefore needs
    /// SaveRuleAsync rather than UpdateAsync on the group.
    /// </summary>
    Task SaveRuleAsync(AgentGroupRule rule, CancellationToken ct = default);
    Task UpdateRuleAsync(AgentGroupRule rule, CancellationToken ct = default);
    Task DeleteRuleAsync(AgentGroupRule rule, CancellationToken ct = default);
    Task<AgentGroupRule?> GetRuleByIdAsync(Guid id, CancellationToken ct = default);
}
