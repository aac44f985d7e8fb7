namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Vitals of a certificate's terminating (leaf) entry.</summary>
public sealed record TlsLeafInfo(
    string Subject, string Issuer, DateTime NotBefore, DateTime NotAfter,
    bool IsSelfSigned, string Thumbprint);
