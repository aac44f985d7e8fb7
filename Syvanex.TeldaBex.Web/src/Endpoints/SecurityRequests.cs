/*
 * Holds the admin request payloads for security settings, forwarded-header options and manual IP
 * blocks, plus one helper that turns a nullable per-minute limit into audit text. The records only
 * carry data, and several later constructor parameters have defaults, such as the IP-block values
 * of 20, 15 and 15.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>Shared label for a security limit, used in audit details.</summary>
internal static class SecurityAuditText
{
    /// <summary>
    /// Null returns unsetLabel, and zero returns "disabled". Any other value, negatives included,
    /// is formatted, so 5 gives "5 per minute".
    /// </summary>
    internal static string Describe(int? limit, string unsetLabel = "unset (from configuration)") => limit switch
    {
        null => unsetLabel,
        0 => "disabled",
        _ => $"{limit} per minute",
    };
}

/// <summary>Update payload for the Security settings group.</summary>
internal sealed record UpdateSecuritySettingsRequest(
    int MinPasswordLength,
    bool RequireUppercase,
    bool RequireLowercase,
    bool RequireDigit,
    bool RequireSymbol,
    int? LoginRateLimitPerMinute,
    int? SessionTimeoutMinutes = null,
    bool IpBlockEnabled = true,
    int IpBlockFailureThreshold = 20,
    int IpBlockWindowMinutes = 15,
    int IpBlockDurationMinutes = 15,
    bool ManagementIpAllowlistEnabled = false,
    List<string>? ManagementIpAllowlist = null,
    int? ScepRateLimitPerMinute = null);

/// <summary>Update payload for the forwarded-headers options.</summary>
internal record UpdateForwardedHeadersRequest(
    bool Enabled,
    List<string> KnownProxies,
    List<string> KnownNetworks,
    int ForwardLimit,
    bool TrustAllProxies,
    bool UseForwardedHost);

/// <summary>Admin request to add an IP to the manual request block list.</summary>
internal record BlockIpRequest(string IpAddress, string? Reason = null, int? DurationMinutes = null);
