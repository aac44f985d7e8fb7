/*
 * Stores the settings for one DNS provider, named by ProviderType. It has separate credential and
 * zone fields for Cloudflare, Route 53 and Azure DNS, and fields for providers that do not use
 * them stay null. Certificates links the record to the public certificates tied to it.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A DNS provider configuration record.
/// Provider-specific fields are null for providers that do not use them.
/// </summary>
public sealed class DnsProviderRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Name { get; set; }
    /// <summary>
    /// A plain string defaulting to "None", so it is not checked against a fixed set of values
    /// here.
    /// </summary>
    public string ProviderType { get; set; } = "None";
    public bool IsActive { get; set; } = true;

    // ── Cloudflare ────────────────────────────────────────────────────────
    public string? CloudflareApiToken { get; set; }
    public string? CloudflareAccountId { get; set; }
    public string? CloudflareZoneId { get; set; }

    // ── Route 53 ──────────────────────────────────────────────────────────
    public string? Route53AccessKeyId { get; set; }
    public string? Route53SecretAccessKey { get; set; }
    public string? Route53Region { get; set; }
    public string? Route53HostedZoneId { get; set; }

    // ── Azure DNS ─────────────────────────────────────────────────────────
    public string? AzureTenantId { get; set; }
    public string? AzureClientId { get; set; }
    public string? AzureClientSecret { get; set; }
    public string? AzureSubscriptionId { get; set; }
    public string? AzureResourceGroup { get; set; }
    public string? AzureZoneName { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Starts as an empty collection, so adding certificates needs no null check; it is init-only,
    /// so the collection object cannot be replaced after construction.
    /// </summary>
    public ICollection<PublicCertificate> Certificates { get; init; } = [];
}
