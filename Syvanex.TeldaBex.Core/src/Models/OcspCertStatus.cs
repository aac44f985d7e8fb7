namespace Syvanex.TeldaBex.Core.Models;

/// <summary>CertStatus of an OCSP single response (RFC 6960 §4.2.1).</summary>
public enum OcspCertStatus
{
    Good,
    Revoked,
    Unknown
}
