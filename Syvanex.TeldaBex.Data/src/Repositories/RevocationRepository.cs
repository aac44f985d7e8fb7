/*
 * Stores revocation rules, the runs of those rules and the revocation records written against
 * issued certificates, all through one shared database context. Every write method adds or marks
 * its entity and then saves at once, so each call commits on its own and nothing is left pending
 * between calls. Rules are listed by rule type, and a certificate's history comes back newest
 * first.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class RevocationRepository(TeldaBexDbContext db) : IRevocationRepository
{
    /// <summary>
    /// FindAsync first checks the entities this context already tracks, so a rule loaded earlier in
    /// the same context comes back without a database round trip.
    /// </summary>
    public Task<RevocationRule?> GetRuleByIdAsync(Guid id, CancellationToken ct = default)
        => db.RevocationRules.FindAsync([id], ct).AsTask();

    public Task<RevocationRule?> GetRuleByTypeAsync(string ruleType, CancellationToken ct = default)
        => db.RevocationRules.FirstOrDefaultAsync(r => r.RuleType == ruleType, ct);

    public async Task<IReadOnlyList<RevocationRule>> GetAllRulesAsync(CancellationToken ct = default)
        => await db.RevocationRules.OrderBy(r => r.RuleType).ToListAsync(ct);

    public async Task<IReadOnlyList<RevocationRule>> GetEnabledRulesAsync(CancellationToken ct = default)
        => await db.RevocationRules.Where(r => r.IsEnabled).OrderBy(r => r.RuleType).ToListAsync(ct);

    public async Task AddRuleAsync(RevocationRule rule, CancellationToken ct = default)
    {
        db.RevocationRules.Add(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateRuleAsync(RevocationRule rule, CancellationToken ct = default)
    {
        // The time is set before Update so it is written in the same save. Update marks every
        // property as modified, so the whole rule row is overwritten with the values passed in.
        rule.UpdatedAt = DateTime.UtcNow;
        db.RevocationRules.Update(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task AddRevocationRecordAsync(RevocationRecord record, CancellationToken ct = default)
    {
        db.RevocationRecords.Add(record);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateRevocationRecordAsync(RevocationRecord record, CancellationToken ct = default)
    {
        db.RevocationRecords.Update(record);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<RevocationRecord>> GetHistoryForCertAsync(Guid certId, CancellationToken ct = default)
        => await db.RevocationRecords
            .Where(r => r.IssuedCertificateId == certId)
            .OrderByDescending(r => r.RevokedAt)
            .ToListAsync(ct);

    public async Task AddRuleRunAsync(RevocationRuleRun run, CancellationToken ct = default)
    {
        db.RevocationRuleRuns.Add(run);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateRuleRunAsync(RevocationRuleRun run, CancellationToken ct = default)
    {
        db.RevocationRuleRuns.Update(run);
        await db.SaveChangesAsync(ct);
    }
}
