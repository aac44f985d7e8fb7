/*
 * Reads alert settings and saves edits made to them. Saving relies on the context's change
 * tracking rather than on explicit update calls.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AlertConfigRepository(TeldaBexDbContext db) : IAlertConfigRepository
{
    public async Task<IReadOnlyList<AlertConfig>> GetAllAsync(CancellationToken ct = default)
        => await db.AlertConfigs
            .OrderBy(a => a.EventType)
            .ThenBy(a => a.ThresholdValue)
            .ToListAsync(ct);

    /// <summary>
    /// Returns only enabled settings for the given event type, lowest threshold first.
    /// </summary>
    public async Task<IReadOnlyList<AlertConfig>> GetEnabledByEventTypeAsync(AlertEventType eventType, CancellationToken ct = default)
        => await db.AlertConfigs
            .Where(a => a.EventType == eventType && a.IsEnabled)
            .OrderBy(a => a.ThresholdValue)
            .ToListAsync(ct);

    public async Task<AlertConfig?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await db.AlertConfigs.FirstOrDefaultAsync(a => a.Id == id, ct);

    /// <summary>
    /// Writes whatever the context is tracking, such as a setting fetched with GetByIdAsync and
    /// then changed in place. For that reason, no entity is passed in.
    /// </summary>
    public Task SaveAsync(CancellationToken ct = default) => db.SaveChangesAsync(ct);
}
