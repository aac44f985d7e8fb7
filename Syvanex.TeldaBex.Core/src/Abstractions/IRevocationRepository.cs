/*
 * Stores revocation rules, revocation records and rule runs. Each of these has its own Add and
 * Update, so a row can be written first and completed later.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IRevocationRepository
{
    Task<RevocationRule?> GetRuleByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns at most one rule for a ruleType string, or null.
    /// </summary>
    Task<RevocationRule?> GetRuleByTypeAsync(string ruleType, CancellationToken ct = default);
    Task<IReadOnlyList<RevocationRule>> GetAllRulesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RevocationRule>> GetEnabledRulesAsync(CancellationToken ct = default);
    Task AddRuleAsync(RevocationRule rule, CancellationToken ct = default);
    Task UpdateRuleAsync(RevocationRule rule, CancellationToken ct = default);
    Task AddRevocationRecordAsync(RevocationRecord record, CancellationToken ct = default);
    Task UpdateRevocationRecordAsync(RevocationRecord record, CancellationToken ct = default);
    /// <summary>
    /// History is keyed by certificate id, across all rules.
    /// </summary>
    Task<IReadOnlyList<RevocationRecord>> GetHistoryForCertAsync(Guid certId, CancellationToken ct = default);
    Task AddRuleRunAsync(RevocationRuleRun run, CancellationToken ct = default);
    Task UpdateRuleRunAsync(RevocationRuleRun run, CancellationToken ct = default);
}
