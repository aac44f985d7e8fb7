namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A Subject Alternative Name entry on an issued certificate.
/// </summary>
public sealed class SubjectAlternativeName
{
    public SanType Type { get; set; }
    public required string Value { get; set; }
}
