/*
 * Reads and writes enrollment approval rules and their run records through one shared
 * TeldaBexDbContext. Every write stages a single Add, Update or Remove and then calls
 * SaveChangesAsync at once. Each call is therefore its own commit, and it also flushes any other
 * changes the same context is already tracking. Lists come back sorted by Priority, with Name
 * breaking ties.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class EnrollmentApprovalRuleRepository(TeldaBexDbContext db) : IEnrollmentApprovalRuleRepository
{
    /// <summary>
    /// Eager-loads Template, IssuingCa and every run of each rule, so the result grows with the run
    /// history.
    /// </summary>
    public async Task<IReadOnlyList<EnrollmentApprovalRule>> GetAllAsync(CancellationToken ct = default) =>
        await db.EnrollmentApprovalRules
            .Include(r => r.Template)
            .Include(r => r.IssuingCa)
            .Include(r => r.Runs)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Loads only Template, so IssuingCa and Runs stay unloaded on these rules.
    /// </summary>
    public async Task<IReadOnlyList<EnrollmentApprovalRule>> GetEnabledAsync(CancellationToken ct = default) =>
        await db.EnrollmentApprovalRules
            .Include(r => r.Template)
            .Where(r => r.IsEnabled)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Returns null when no rule has this id. Runs are loaded as in GetAllAsync, so the rule's hit
    /// count reads the same here as in the list.
    /// </summary>
    public Task<EnrollmentApprovalRule?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        db.EnrollmentApprovalRules
            .Include(r => r.Template)
            .Include(r => r.IssuingCa)
            .Include(r => r.Runs)
            .FirstOrDefaultAsync(r => r.Id == id, ct);

    public async Task SaveAsync(EnrollmentApprovalRule rule, CancellationToken ct = default)
    {
        db.EnrollmentApprovalRules.Add(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(EnrollmentApprovalRule rule, CancellationToken ct = default)
    {
        db.EnrollmentApprovalRules.Update(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(EnrollmentApprovalRule rule, CancellationToken ct = default)
    {
        db.EnrollmentApprovalRules.Remove(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task AddRunAsync(EnrollmentApprovalRuleRun run, CancellationToken ct = default)
    {
        db.EnrollmentApprovalRuleRuns.Add(run);
        await db.SaveChangesAsync(ct);
    }
}
