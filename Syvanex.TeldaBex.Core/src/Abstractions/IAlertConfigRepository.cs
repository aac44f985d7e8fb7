/*
 * Read access to alert configurations, including the enabled ones for a given AlertEventType.
 * SaveAsync takes no argument, so edits are made on loaded instances and then committed together.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAlertConfigRepository
{
    Task<IReadOnlyList<AlertConfig>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AlertConfig>> GetEnabledByEventTypeAsync(AlertEventType eventType, CancellationToken ct = default);
    Task<AlertConfig?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(CancellationToken ct = default);
}
