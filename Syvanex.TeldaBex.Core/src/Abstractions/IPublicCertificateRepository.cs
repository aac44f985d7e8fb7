/*
 * Stores ACME-issued certificates together with their AcmeOrder rows. Orders are found by id, as
 * the latest per certificate, or as the active set. The HTTP-01 lookup maps a challenge token to
 * the key authorization to serve.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IPublicCertificateRepository
{
    Task<IReadOnlyList<PublicCertificate>> GetAllAsync(CancellationToken ct = default);
    Task<PublicCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<int> CountActivePublicCertificatesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PublicCertificate>> GetDueForRenewalAsync(CancellationToken ct = default);
    Task SaveAsync(PublicCertificate cert, CancellationToken ct = default);
    Task UpdateAsync(PublicCertificate cert, CancellationToken ct = default);
    Task DeleteAsync(PublicCertificate cert, CancellationToken ct = default);
    Task SaveOrderAsync(AcmeOrder order, CancellationToken ct = default);
    Task UpdateOrderAsync(AcmeOrder order, CancellationToken ct = default);
    Task<AcmeOrder?> GetOrderByIdAsync(Guid orderId, CancellationToken ct = default);
    Task<AcmeOrder?> GetLatestOrderAsync(Guid certId, CancellationToken ct = default);
    Task<IReadOnlyList<AcmeOrder>> GetActiveOrdersAsync(CancellationToken ct = default);
    /// <summary>
    /// Counts one certificate's Invalid orders since the given time, so a caller can see repeated
    /// failures.
    /// </summary>
    Task<int> CountInvalidOrdersSinceAsync(Guid certId, DateTime since, CancellationToken ct = default);
    /// <summary>
    /// Null when no stored challenge matches the token; otherwise KeyAuthorization is the HTTP-01
    /// response body and OrderId names the owning order.
    /// </summary>
    Task<(string KeyAuthorization, Guid OrderId)?> GetHttp01ChallengeAsync(string token, CancellationToken ct = default);
}
