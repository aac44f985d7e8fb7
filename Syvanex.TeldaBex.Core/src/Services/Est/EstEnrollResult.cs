namespace Syvanex.TeldaBex.Core.Services.Est;

/// <summary>The outcome of an EST simpleenroll or simplereenroll.</summary>
public sealed record EstEnrollResult(EstEnrollOutcome Outcome, byte[]? Pkcs7Der, string? ErrorDescription);

/// <summary>The CA chain as a certs-only PKCS#7 (EST /cacerts).</summary>
public sealed record EstCaCertsResult(byte[] Pkcs7Der);

/// <summary>
/// Success and AuthorisationFailed are the names the EST HTTP surface uses for Issued and
/// Unauthorized.
/// </summary>
public enum EstEnrollOutcome
{
    Issued,
    Pending,
    Rejected,
    BadRequest,
    Unauthorized,
    EndpointNotFound,
    TemplateNotFound,
    CaNotInitialised,
    TransientError,
    EnrollCapExceeded,
    Success = Issued,
    AuthorisationFailed = Unauthorized
}
