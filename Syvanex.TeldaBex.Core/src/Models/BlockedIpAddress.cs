/*
 * Holds one blocked source IP, either an automatic block with its failure count and last username
 * or a manual block with its creator. IsActive decides whether the block still applies.
 */
namespace Syvanex.TeldaBex.Core.Models;

public class BlockedIpAddress
{
    /// <summary>
    /// Unlike most models here, Id has a public setter rather than init, so it can be reassigned
    /// after construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// Source IP address being blocked.
    public string IpAddress { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public DateTime BlockedAt { get; set; } = DateTime.UtcNow;

    /// Null means the block is in effect indefinitely until explicitly removed.
    public DateTime? ExpiresAt { get; set; }

    /// Number of failed attempts that triggered an automatic block.
    public int FailedAttempts { get; set; }

    /// Most recent username submitted from this IP.
    public string? LastUsernameTried { get; set; }

    /// True when the block was created by an administrator from the portal.
    public bool IsManual { get; set; }

    /// Username of the administrator who created a manual block.
    public string? CreatedBy { get; set; }

    /// <summary>
    /// The comparison is strictly greater than. A block that ends at 10:15 is active at 10:14 but
    /// not at 10:15, and a null ExpiresAt keeps the block active at any time.
    /// </summary>
    public bool IsActive(DateTime nowUtc) => ExpiresAt is null || ExpiresAt > nowUtc;
}
