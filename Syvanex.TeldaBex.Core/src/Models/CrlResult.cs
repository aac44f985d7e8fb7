/*
 * Holds one generated revocation list in DER and PEM form, with its update window and sequence
 * number. IsDelta defaults to false, so a result reads as a full list unless it is marked
 * otherwise.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A generated Certificate Revocation List (RFC 5280 §5.1).
/// </summary>
public sealed class CrlResult
{
    public required byte[] DerEncoded { get; init; }
    public required string PemEncoded { get; init; }
    public DateTime ThisUpdate { get; init; }
    public DateTime NextUpdate { get; init; }
    public long CrlNumber { get; init; }
    /// <summary>True when this is a Delta CRL (RFC 5280 §5.2.4) rather than a full CRL.</summary>
    public bool IsDelta { get; init; }
}
