/*
 * A CSR subject alternative name: one of five kinds paired with its text value.
 */
namespace Syvanex.TeldaBex.Agent.Core.Crypto;

public enum SanKind
{
    DnsName,
    IpAddress,
    Rfc822Name,
    Upn,
    Uri,
}

/// <summary>Subject Alternative Name entry to include in the CSR.</summary>
public readonly record struct SanEntry(SanKind Kind, string Value);
