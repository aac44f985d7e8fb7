/*
 * Holds the subject, key details and requested names and usages read from a signing request.
 * SignatureValid has no initializer, so a result that never sets it reports false.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A validated and parsed PKCS#10 Certificate Signing Request.
/// </summary>
public sealed class ParsedCsr
{
    public required string SubjectDn { get; init; }
    public required KeyAlgorithm Algorithm { get; init; }
    public required int KeySizeBits { get; init; }
    public bool SignatureValid { get; init; }
    public List<SubjectAlternativeName> SubjectAlternativeNames { get; init; } = [];
    public List<string> RequestedExtendedKeyUsageOids { get; init; } = [];
}
