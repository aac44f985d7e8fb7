/*
 * Stores certificates and their orders through one injected context, and every write commits
 * immediately. Listing and counting only consider active certificates, while GetByIdAsync also
 * returns soft-deleted ones. The list query loads each certificate's newest order, and the by-id
 * query loads its five newest. Renewal, failure counting and challenge lookup all filter on order
 * or certificate status, and each method uses its own set of statuses.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class PublicCertificateRepository(TeldaBexDbContext db) : IPublicCertificateRepository
{
    // ── PublicCertificates ────────────────────────────────────────

    public async Task<IReadOnlyList<PublicCertificate>> GetAllAsync(CancellationToken ct = default) =>
        await db.PublicCertificates
            .Include(c => c.AcmeAccount)
            .Include(c => c.DnsProvider)
            .Include(c => c.AcmeOrders.OrderByDescending(o => o.CreatedAt).Take(1))
            .Where(c => c.IsActive)
            .OrderBy(c => c.CommonName)
            .ToListAsync(ct);

    /// <summary>
    /// Only Valid, Processing and Pending certificates count; every other status is excluded even
    /// when the certificate is active.
    /// </summary>
    public async Task<int> CountActivePublicCertificatesAsync(CancellationToken ct = default) =>
        await db.PublicCertificates
            .CountAsync(c => c.IsActive &&
                (c.Status == PublicCertificateStatus.Valid ||
                    c.Status == PublicCertificateStatus.Processing ||
                    c.Status == PublicCertificateStatus.Pending),
                ct);

    /// <summary>
    /// Orders are loaded newest first and cut to five, so older orders are not in the returned
    /// collection.
    /// </summary>
    public async Task<PublicCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await db.PublicCertificates
            .Include(c => c.AcmeAccount)
            .Include(c => c.DnsProvider)
            .Include(c => c.AcmeOrders.OrderByDescending(o => o.CreatedAt).Take(5))
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    public async Task<IReadOnlyList<PublicCertificate>> GetDueForRenewalAsync(CancellationToken ct = default)
    {
        // Capturing the instant once gives the whole query a single fixed reference time.
        DateTime now = DateTime.UtcNow;
        // A certificate matches when NotAfter is at most now plus its own RenewalTriggerDays. With
        // 30 days, one expiring in 20 days matches and one expiring in 45 does not; rows without
        // NotAfter never match.
        return await db.PublicCertificates
            .Include(c => c.AcmeAccount)
            .Where(c => c.IsActive &&
                       c.Status == PublicCertificateStatus.Valid &&
                       c.NotAfter.HasValue &&
                       c.NotAfter.Value <= now.AddDays(c.RenewalTriggerDays))
            .ToListAsync(ct);
    }

    public async Task SaveAsync(PublicCertificate cert, CancellationToken ct = default)
    {
        db.PublicCertificates.Add(cert);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PublicCertificate cert, CancellationToken ct = default)
    {
        db.PublicCertificates.Update(cert);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(PublicCertificate cert, CancellationToken ct = default)
    {
        // No Update call is made, so the change persists only if this same context is already
        // tracking the entity.
        cert.IsActive = false; // soft-delete
        cert.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    // ── AcmeOrders ────────────────────────────────────────────────

    public async Task SaveOrderAsync(AcmeOrder order, CancellationToken ct = default)
    {
        db.AcmeOrders.Add(order);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateOrderAsync(AcmeOrder order, CancellationToken ct = default)
    {
        db.AcmeOrders.Update(order);
        await db.SaveChangesAsync(ct);
    }

    public async Task<AcmeOrder?> GetOrderByIdAsync(Guid orderId, CancellationToken ct = default) =>
        await db.AcmeOrders.FirstOrDefaultAsync(o => o.Id == orderId, ct);

    /// <summary>
    /// Returns the order with the greatest CreatedAt for the certificate, or null when it has none.
    /// </summary>
    public async Task<AcmeOrder?> GetLatestOrderAsync(Guid certId, CancellationToken ct = default) =>
        await db.AcmeOrders
            .Where(o => o.PublicCertificateId == certId)
            .OrderByDescending(o => o.CreatedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// This status set includes Ready and the two waiting states the poller acts on, and leaves
    /// out Pending, unlike the certificate count.
    /// </summary>
    public async Task<IReadOnlyList<AcmeOrder>> GetActiveOrdersAsync(CancellationToken ct = default) =>
        await db.AcmeOrders
            .Include(o => o.PublicCertificate)
            .Include(o => o.AcmeAccount)
            .Where(o => o.Status == AcmeOrderStatus.Valid ||
                       o.Status == AcmeOrderStatus.Processing ||
                       o.Status == AcmeOrderStatus.Ready ||
                       o.Status == AcmeOrderStatus.WaitingForDnsPropagation ||
                       o.Status == AcmeOrderStatus.WaitingForValidation)
            .ToListAsync(ct);

    /// <summary>
    /// The since bound is inclusive, and it is compared against UpdatedAt rather than CreatedAt.
    /// </summary>
    public async Task<int> CountInvalidOrdersSinceAsync(Guid certId, DateTime since, CancellationToken ct = default) =>
        await db.AcmeOrders
            .Where(o => o.PublicCertificateId == certId &&
                       o.Status == AcmeOrderStatus.Invalid &&
                       o.UpdatedAt >= since)
            .CountAsync(ct);

    /// <summary>
    /// The database narrows the rows to Http01 orders in Processing or Pending that carry challenge
    /// JSON. The token itself is matched in memory because it sits inside that JSON text.
    /// </summary>
    public async Task<(string KeyAuthorization, Guid OrderId)?> GetHttp01ChallengeAsync(
        string token, CancellationToken ct = default)
    {
        // Find the active order that has this token in its challenge JSON
        var orders = await db.AcmeOrders
            .Where(o => o.ChallengeType == AcmeChallengeType.Http01 &&
                       o.HttpChallengeTokensJson != null &&
                       (o.Status == AcmeOrderStatus.Processing || o.Status == AcmeOrderStatus.Pending))
            .Select(o => new { o.Id, o.HttpChallengeTokensJson })
            .ToListAsync(ct);

        foreach (var order in orders)
        {
            // The projected column is still typed nullable, so this check repeats the query filter
            // for the compiler.
            if (order.HttpChallengeTokensJson is null)
            {
                continue;
            }

            // The JSON must be an object whose values are objects. Malformed text throws
            // JsonException, and a non-object entry makes TryGetProperty throw.
            Dictionary<string, JsonElement>? challenges = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(order.HttpChallengeTokensJson);
            // Deserialize yields null when the stored JSON is the literal null.
            if (challenges is null)
            {
                continue;
            }

            foreach (KeyValuePair<string, JsonElement> entry in challenges)
            {
                string? entryToken = entry.Value.TryGetProperty("token", out JsonElement t) ? t.GetString() : null;
                string? keyAuthorization = entry.Value.TryGetProperty("keyAuthorization", out JsonElement k) ? k.GetString() : null;
                // The comparison is ordinal and case-sensitive. The first match wins, and the
                // order in which orders are scanned is not fixed because the query has no sort.
                if (entryToken == token && keyAuthorization is not null)
                {
                    return (keyAuthorization, order.Id);
                }
            }
        }

        // Null means no Processing or Pending order holds this token with a key authorization.
        return null;
    }
}
