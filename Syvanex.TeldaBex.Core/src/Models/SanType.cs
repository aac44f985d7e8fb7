namespace Syvanex.TeldaBex.Core.Models;

/// <summary>Kind of a Subject Alternative Name entry.</summary>
public enum SanType
{
    DnsName,
    IpAddress,
    Uri,
    Rfc822Name,
    Upn
}
