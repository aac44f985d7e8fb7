namespace Syvanex.TeldaBex.Core.Services.Ad;

/// <summary>
/// The Active Directory identity a certificate is linked to.
/// </summary>
public sealed record AdLinkedIdentity(
    string Sid,
    string UserPrincipalName,
    Models.AdDirectoryObjectClass Class,
    string DomainName,
    string? DnsHostName = null,
    string? Mail = null);
