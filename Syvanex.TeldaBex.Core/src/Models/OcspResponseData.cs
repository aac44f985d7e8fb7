/*
 * Status answer for one serial number. The revocation time and reason are nullable, so an answer
 * that carries no revocation can leave them empty.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// OCSP certificate status data for a single certificate (RFC 6960 §2.2).
/// </summary>
public sealed class OcspResponseData
{
    public required string SerialNumber { get; init; }
    public required OcspCertStatus Status { get; init; }
    public DateTime? RevocationTime { get; init; }
    public RevocationReason? RevocationReason { get; init; }
    /// <summary>
    /// Each default reads the clock on its own, so an unset pair spans one hour plus a few ticks.
    /// Setting ThisUpdate alone leaves NextUpdate at construction time plus one hour.
    /// </summary>
    public DateTime ThisUpdate { get; init; } = DateTime.UtcNow;
    /// <summary>When the next OCSP response will be produced (RFC 6960 §2.4). Default: 1 hour.</summary>
    public DateTime NextUpdate { get; init; } = DateTime.UtcNow.AddHours(1);
}
