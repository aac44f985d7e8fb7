namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Wraps errors returned by an ACME CA (RFC 8555 problem+json) so callers can
/// surface the CA's own description (rateLimited, rejectedIdentifier, dns, …)
/// rather than a generic HTTP status.
/// </summary>
public sealed class AcmeException : Exception
{
    public AcmeException(string message) : base(message) { }
    public AcmeException(string message, Exception inner) : base(message, inner) { }
}
