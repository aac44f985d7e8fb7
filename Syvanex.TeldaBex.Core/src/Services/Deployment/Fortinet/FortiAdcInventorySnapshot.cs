using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

/// <summary>
/// Local cert on a FortiADC system.
/// </summary>
public sealed record FortiAdcCertificate(
    string Name,
    string Subject,
    string ValidTo,
    string Fingerprint);

/// <summary>
/// Trusted CA cert on a FortiADC system.
/// </summary>
public sealed record FortiAdcCaCertificate(
    string Name,
    string Subject,
    string Fingerprint);

/// <summary>
/// One <c>local-cert</c> row inside a certificate group.
/// </summary>
public sealed record FortiAdcCertGroupMember(
    string GroupName,
    string MemberId,
    string LocalCert);

/// <summary>
/// Client-ssl-profile on a FortiADC system.
/// </summary>
public sealed record FortiAdcClientSslProfile(
    string Name,
    string CertificateGroup,
    bool Builtin);

/// <summary>
/// Virtual server on a FortiADC system.
/// </summary>
public sealed record FortiAdcVirtualServer(
    string Name,
    string Address,
    string Port,
    string ClientSslProfile,
    bool Enabled);
