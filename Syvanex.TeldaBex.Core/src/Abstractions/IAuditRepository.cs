/*
 * Append-only audit log with one write path and one filtered read path. Writes sit on the hot path
 * and must not fail the caller. Reads return newest first and page through skip and take, 100 by
 * default.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAuditRepository
{
    /// <summary>
    /// Append an event to the audit log. Implementations must be cheap; this
    /// is on the hot path of every meaningful action in the system. Failures
    /// should be logged but never propagated to the caller — the audit log
    /// being unavailable must not block a certificate issuance.
    /// </summary>
    Task AddAsync(AuditLogEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Read events ordered by OccurredAtUtc DESC. All filter parameters are
    /// optional; combine them to drill in. Pagination via skip/take.
    /// </summary>
    Task<IReadOnlyList<AuditLogEntry>> QueryAsync(
        string? eventType = null,
        string? actor = null,
        Guid? resourceId = null,
        DateTime? from = null,
        DateTime? to = null,
        int skip = 0,
        int take = 100,
        CancellationToken ct = default);
}
