/*
 * Per-endpoint SCEP settings keyed by Slug. SigningCaId names the signing CA, and the revocation
 * and OCSP URLs are optional.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A SCEP endpoint (RFC 8894) issuing from an internal CA, with per-endpoint config.
/// </summary>
public class ScepEndpoint
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Slug { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public Guid SigningCaId { get; set; }
    public string ChallengePassword { get; set; } = "";
    public int? ChallengeMax { get; set; }

    public string? DefaultRevocationUrl { get; set; }
    public string? DefaultOcspUrl { get; set; }

    /// <summary>
    /// New endpoints are active unless switched off.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
