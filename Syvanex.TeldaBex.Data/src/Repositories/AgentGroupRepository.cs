/*
 * Stores agent groups and their rules. Groups are listed by Priority then Name, and when rules are
 * wanted, each group's rules are loaded sorted by SortOrder through a filtered Include. Groups and
 * rules are saved through separate methods, each committing immediately on the shared
 * TeldaBexDbContext. UpdateAsync alone stamps UpdatedAt and normalizes CreatedAt before saving.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AgentGroupRepository(TeldaBexDbContext db) : IAgentGroupRepository
{
    public async Task<IReadOnlyList<AgentGroup>> GetAllAsync(CancellationToken ct = default) =>
        await db.AgentGroups
            .OrderBy(g => g.Priority)
            .ThenBy(g => g.Name)
            .ToListAsync(ct);

    /// <summary>
    /// The ordering inside Include sorts each group's loaded Rules collection; without it, the rule
    /// order would be whatever the database returns.
    /// </summary>
    public async Task<IReadOnlyList<AgentGroup>> GetAllWithRulesAsync(CancellationToken ct = default) =>
        await db.AgentGroups
            .Include(g => g.Rules.OrderBy(r => r.SortOrder))
            .OrderBy(g => g.Priority)
            .ThenBy(g => g.Name)
            .ToListAsync(ct);

    /// <summary>
    /// FindAsync first checks the entities the context already tracks and queries the database only
    /// when the group is not among them.
    /// </summary>
    public Task<AgentGroup?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        db.AgentGroups.FindAsync([id], ct).AsTask();

    public Task<AgentGroup?> GetByIdWithRulesAsync(Guid id, CancellationToken ct = default) =>
        db.AgentGroups.Include(g => g.Rules.OrderBy(r => r.SortOrder))
            .FirstOrDefaultAsync(g => g.Id == id, ct);

    public async Task SaveAsync(AgentGroup group, CancellationToken ct = default)
    {
        db.AgentGroups.Add(group);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(AgentGroup group, CancellationToken ct = default)
    {
        // UpdatedAt comes from UtcNow, so it already has Utc kind. SpecifyKind only relabels the
        // kind: a CreatedAt of 10:00 Unspecified is stored as 10:00 UTC, not converted.
        group.UpdatedAt = DateTime.UtcNow;
        // Force Utc kind on CreatedAt to avoid Npgsql "Kind=Unspecified" error
        if (group.CreatedAt.Kind == DateTimeKind.Unspecified)
            group.CreatedAt = DateTime.SpecifyKind(group.CreatedAt, DateTimeKind.Utc);
        db.AgentGroups.Update(group);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(AgentGroup group, CancellationToken ct = default)
    {
        db.AgentGroups.Remove(group);
        await db.SaveChangesAsync(ct);
    }

    public async Task SaveRuleAsync(AgentGroupRule rule, CancellationToken ct = default)
    {
        db.AgentGroupRules.Add(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateRuleAsync(AgentGroupRule rule, CancellationToken ct = default)
    {
        db.AgentGroupRules.Update(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteRuleAsync(AgentGroupRule rule, CancellationToken ct = default)
    {
        db.AgentGroupRules.Remove(rule);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Like GetByIdAsync, this is served from tracked rules when one is present.
    /// </summary>
    public Task<AgentGroupRule?> GetRuleByIdAsync(Guid id, CancellationToken ct = default) =>
        db.AgentGroupRules.FindAsync([id], ct).AsTask();
}
