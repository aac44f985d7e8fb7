/*
 * Defines the shared vocabulary for DNS providers: the enum that selects one, the exception they
 * raise when an API call fails, and one settings object holding every provider's fields side by
 * side. The factory switches on ProviderType, and each provider reads only its own group of fields
 * from that same object.
 */
using Microsoft.Extensions.Options;

namespace Syvanex.TeldaBex.Core.Services.Dns;

/// <summary>
/// Identifies a supported DNS provider.
/// </summary>
public enum DnsProviderType
{
    /// <summary>
    /// Zero is None, so a missing or default value leaves DNS providers disabled, and the factory
    /// returns null for it.
    /// </summary>
    None       = 0,
    Cloudflare = 1,
    Route53    = 2,
    AzureDns   = 3
}

/// <summary>
/// Thrown when a DNS API call fails or returns an unexpected response.
/// </summary>
public sealed class DnsProviderException : Exception
{
    /// <summary>
    /// Messages are written for display, because the Cloudflare connection test returns them to its
    /// caller unchanged.
    /// </summary>
    public DnsProviderException(string message) : base(message) { }
    public DnsProviderException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// DNS provider configuration parsed from <c>TeldaBex:DnsProvider</c>.
/// All fields are managed via the Settings DNS Providers tab.
/// </summary>
public sealed class DnsProviderSettings
{
    // ── Provider selection ────────────────────────────────────────────────────
    public DnsProviderType ProviderType { get; set; } = DnsProviderType.None;

    // ── Cloudflare ────────────────────────────────────────────────────────────
    public string? CloudflareApiToken { get; set; }
    /// <summary>
    /// When set, the connection test verifies the token through the account endpoint instead of the
    /// user endpoint.
    /// </summary>
    public string? CloudflareAccountId { get; set; }

    /// <summary>
    /// Optional. If provided, skips the zone-lookup API call and uses this ID directly.
    /// Find it in the Cloudflare dashboard under your zone's Overview → API section.
    /// </summary>
    public string? CloudflareZoneId { get; set; }

    // ── AWS Route 53 ──────────────────────────────────────────────────────────
    public string? Route53AccessKeyId { get; set; }
    public string? Route53SecretAccessKey { get; set; }
    /// <summary>
    /// Used as the region whenever none is configured.
    /// </summary>
    public string Route53Region { get; set; } = "us-east-1";

    /// <summary>
    /// Hosted Zone ID from Route 53 (e.g. "Z1234567890ABC").
    /// Find it in the Route 53 console under Hosted Zones.
    /// </summary>
    public string? Route53HostedZoneId { get; set; }

    // ── Azure DNS ─────────────────────────────────────────────────────────────
    public string? AzureTenantId { get; set; }
    public string? AzureClientId { get; set; }
    public string? AzureClientSecret { get; set; }
    public string? AzureSubscriptionId { get; set; }
    public string? AzureResourceGroup { get; set; }

    /// <summary>The Azure DNS Zone name (e.g. "example.com").</summary>
    public string? AzureZoneName { get; set; }
}
