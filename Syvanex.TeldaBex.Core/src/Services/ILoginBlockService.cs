using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Counts failed sign-ins per client address and blocks an address that reaches the threshold.
/// </summary>
public interface ILoginBlockService
{
    Task<BlockedIpAddress?> GetActiveBlockAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>Returns the block stored when this failure reached the threshold, else null.</summary>
    Task<BlockedIpAddress?> RecordFailureAsync(
        string ipAddress, string? username, string? userAgent = null, CancellationToken ct = default);

    void RecordSuccess(string ipAddress);

    void ResetCounter(string ipAddress);
}
