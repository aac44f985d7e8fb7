/*
 * Reads, writes and clears user enrolment state, the same shape as the machine enrolment store.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

public interface IUserEnrollmentStateStore
{
    Task<UserEnrollmentState> ReadAsync(CancellationToken ct = default);
    Task WriteAsync(UserEnrollmentState state, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
