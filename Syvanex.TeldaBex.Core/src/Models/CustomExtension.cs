/*
 * One extra extension given by OID and base64-encoded value. IsCritical defaults to false, so
 * extensions are non-critical unless marked.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A custom X.509 extension to include in certificates issued from a template.
/// </summary>
public sealed class CustomExtension
{
    public required string Oid { get; set; }
    public required string ValueBase64 { get; set; }
    public bool IsCritical { get; set; }
}
