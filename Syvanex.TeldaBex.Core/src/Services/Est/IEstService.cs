/*
 * The EST calls are keyed by the endpoint slug; requestor identity and address are optional.
 */
namespace Syvanex.TeldaBex.Core.Services.Est;

/// <summary>
/// The EST (RFC 7030) operations behind the <c>/.well-known/est/{slug}</c> endpoints.
/// </summary>
public interface IEstService
{
    /// <summary>
    /// Returns a nullable result, unlike enrollment, which reports failures through its outcome
    /// value.
    /// </summary>
    Task<EstCaCertsResult?> GetCaCertsAsync(string slug, CancellationToken ct = default);

    Task<EstEnrollResult> SimpleEnrollAsync(
        string slug, string csrPem, string? requestorIdentity, string? requestorIp,
        CancellationToken ct = default);

    /// <summary>
    /// Differs from first enrollment only by the optional existing certificate PEM.
    /// </summary>
    Task<EstEnrollResult> SimpleReEnrollAsync(
        string slug, string csrPem, string? existingCertPem, string? requestorIdentity, string? requestorIp,
        CancellationToken ct = default);
}
