/*
 * Holds the settings for binding a certificate into one or more web-server sites on a remote
 * Windows host reached over WinRM. ResolveSites merges the Sites list and the single-site fallback
 * fields into the one list that callers should read.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record IisDeploymentConfig
{
    public required string Host { get; init; }
    /// <summary>
    /// 5986 is the standard WinRM port for HTTPS.
    /// </summary>
    public int WinRmPort { get; init; } = 5986;
    public bool IgnoreCertErrors { get; init; }
    public required string Username { get; init; }
    public required string EncryptedPassword { get; init; }
    public IReadOnlyList<IisSiteBinding>? Sites { get; init; }

    // Single-site fallback
    public string SiteName { get; init; } = string.Empty;
    public string BindingIp { get; init; } = "*";
    public int BindingPort { get; init; } = 443;
    public string? SniHostHeader { get; init; }

    public string StoreName { get; init; } = "My";
    public string StoreLocation { get; init; } = "LocalMachine";

    /// <summary>
    /// A non-empty Sites list wins and the fallback fields are ignored. An empty list counts as
    /// absent. Otherwise a blank SiteName yields no sites, and any other name yields one binding,
    /// e.g. "Default" with defaults gives "*" on 443 with no SNI header.
    /// </summary>
    public IReadOnlyList<IisSiteBinding> ResolveSites() =>
        Sites is { Count: > 0 }
            ? Sites
            : string.IsNullOrWhiteSpace(SiteName)
                ? Array.Empty<IisSiteBinding>()
                : [new IisSiteBinding
                {
                    SiteName = SiteName,
                    BindingIp = BindingIp,
                    BindingPort = BindingPort,
                    SniHostHeader = SniHostHeader
                }];
}
