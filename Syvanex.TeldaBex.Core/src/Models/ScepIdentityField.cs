namespace Syvanex.TeldaBex.Core.Models;

/// <summary>Which CSR field a one-time SCEP challenge is bound to.</summary>
public enum ScepIdentityField
{
    Upn,
    DnsName,
    Rfc822Name,
    Cn
}
