/*
 * Holds password rules, automatic IP blocking, per-IP rate limits and the management IP allowlist.
 * With the defaults, 20 failed logins from one IP within 15 minutes trigger a 15-minute block.
 * Logins have no rate limit, and SCEP falls back to 120 per minute.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Server-wide password complexity and rate-limiting policy.
/// Stored as JSON inside <c>SystemSettings.SecuritySettingsJson</c>.
/// </summary>
public sealed class SecuritySettings
{
    /// <summary>
    /// A const is compiled into the code that calls it, so changing this value only takes effect in
    /// code that is rebuilt.
    /// </summary>
    public const int DefaultScepRateLimitPerMinute = 120;

    // ── Password Policy ─────────────────────────────────────────────────────

    public int MinPasswordLength { get; set; } = 8;

    /// <summary>
    /// All four character-class rules default to false, so a fresh policy enforces only the
    /// 8-character minimum length.
    /// </summary>
    public bool RequireUppercase { get; set; }

    public bool RequireLowercase { get; set; }

    public bool RequireDigit { get; set; }

    public bool RequireSymbol { get; set; }

    // ── IP Blocking ───────────────────────────────────────────────────────────

    /// Master switch. When false, failed login attempts are never counted toward a block.
    public bool IpBlockEnabled { get; set; } = true;

    /// Number of failed login attempts within the detection window that triggers an automatic block.
    public int IpBlockFailureThreshold { get; set; } = 20;

    /// Sliding window (minutes) over which failed attempts are counted.
    public int IpBlockWindowMinutes { get; set; } = 15;

    /// How long (minutes) an automatic block lasts.
    public int IpBlockDurationMinutes { get; set; } = 15;

    // ── Rate Limiting ────────────────────────────────────────────────────────

    /// <summary>
    /// Login requests per source IP per minute.
    /// Null means no limit is configured.
    /// </summary>
    public int? LoginRateLimitPerMinute { get; set; }

    /// <summary>
    /// SCEP certificate-issuance requests per source IP per minute.
    /// Null falls back to <see cref="DefaultScepRateLimitPerMinute"/>.
    /// </summary>
    public int? ScepRateLimitPerMinute { get; set; }

    // ── Management IP Allowlist ───────────────────────────────────────────────

    /// <summary>
    /// When true, portal (management) requests from IPs not in
    /// <see cref="ManagementIpAllowlist"/> are rejected.
    /// </summary>
    public bool ManagementIpAllowlistEnabled { get; set; }

    /// <summary>
    /// List of allowed source IP addresses and/or CIDR blocks for portal access.
    /// Only consulted when <see cref="ManagementIpAllowlistEnabled"/> is <see langword="true"/>.
    /// Examples: <c>10.0.0.1</c>, <c>192.168.1.0/24</c>.
    /// </summary>
    public List<string> ManagementIpAllowlist { get; set; } = [];
}
