using System.ComponentModel.DataAnnotations.Schema;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Settings for ASP.NET Core Forwarded Headers middleware.
/// Stored as JSON in <c>SystemSettings.ForwardedHeadersSettingsJson</c>.
/// </summary>
[NotMapped]
public sealed class ForwardedHeadersSettings
{
    /// <summary>The fixed configuration section key.</summary>
    public const string SectionName = "TeldaBex:ForwardedHeaders";

    /// <summary>When true, <c>X-Forwarded-For</c> / <c>X-Forwarded-Proto</c> are processed.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// When <see langword="true"/>, forwarded headers from any source are trusted.
    /// When <see langword="false"/>, only entries in <see cref="KnownProxies"/> or
    /// <see cref="KnownNetworks"/> are trusted.
    /// </summary>
    public bool TrustAllProxies { get; set; }

    /// <summary>
    /// When <see langword="true"/>, processes the <c>X-Forwarded-Host</c> header.
    /// </summary>
    public bool UseForwardedHost { get; set; }

    /// <summary>Trusted proxy IP addresses (e.g. <c>10.0.0.50</c>).</summary>
    public List<string> KnownProxies { get; set; } = [];

    /// <summary>Trusted proxy CIDR ranges (e.g. <c>10.0.0.0/24</c>).</summary>
    public List<string> KnownNetworks { get; set; } = [];

    /// <summary>
    /// Maximum number of proxy hops to process from the forwarded headers.
    /// </summary>
    public int ForwardLimit { get; set; } = 1;
}
