/*
 * Names an IIS site and its binding: any IP ("*") on port 443 by default, with an optional SNI
 * host.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record IisSiteBinding
{
    public required string SiteName { get; init; }

    public string BindingIp { get; init; } = "*";
    public int BindingPort { get; init; } = 443;
    public string? SniHostHeader { get; init; }
}
