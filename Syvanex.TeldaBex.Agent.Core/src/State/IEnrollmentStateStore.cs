/*
 * Asynchronous read, write and clear of a single EnrollmentState record, the same shape as the
 * deployment store.
 */
namespace Syvanex.TeldaBex.Agent.Core.State;

public interface IEnrollmentStateStore
{
    Task<EnrollmentState> ReadAsync(CancellationToken ct = default);
    Task WriteAsync(EnrollmentState state, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
