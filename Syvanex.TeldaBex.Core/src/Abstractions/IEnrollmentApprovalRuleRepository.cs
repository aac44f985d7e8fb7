/*
 * Stores enrollment approval rules and a log of their runs. GetEnabledAsync gives the subset an
 * evaluation pass needs, while GetAllAsync also returns disabled rules for administration.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IEnrollmentApprovalRuleRepository
{
    Task<IReadOnlyList<EnrollmentApprovalRule>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<EnrollmentApprovalRule>> GetEnabledAsync(CancellationToken ct = default);
    Task<EnrollmentApprovalRule?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(EnrollmentApprovalRule rule, CancellationToken ct = default);
    Task UpdateAsync(EnrollmentApprovalRule rule, CancellationToken ct = default);
    Task DeleteAsync(EnrollmentApprovalRule rule, CancellationToken ct = default);
    /// <summary>
    /// Each run is added as its own row.
    /// </summary>
    Task AddRunAsync(EnrollmentApprovalRuleRun run, CancellationToken ct = default);
}
