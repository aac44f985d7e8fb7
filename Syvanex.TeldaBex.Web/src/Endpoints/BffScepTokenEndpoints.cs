/*
 * Maps three admin routes under /bff, all behind the "teldabex:console" policy, for issuing,
 * listing and revoking one-time enrollment tokens of an endpoint. Issuing checks that the endpoint
 * exists and that the request is in bounds, creates each token through the challenge repository
 * with one shared expiry, writes one audit entry for the batch and returns the plaintext token
 * values. Listing returns each stored token with a status worked out at request time. Revoking
 * rejects a token that belongs to another endpoint or is already consumed, marks it revoked and
 * then audits it.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Backend-for-Frontend endpoints backing the SCEP enrollment token manager page.
///
/// These endpoints are manual admin actions only — they issue, list or revoke single-use,
/// one-time tokens.
/// </summary>
public static class BffScepTokenEndpoints
{
    /// <summary>
    /// These bounds are inclusive and are checked on the create request; 1440 minutes is 24 hours.
    /// </summary>
    private const int MinCount = 1;
    private const int MaxCount = 100;
    private const int MinExpiryMinutes = 1;
    private const int MaxExpiryMinutes = 1440;

    public static void MapBffScepTokenEndpoints(this WebApplication app)
    {
        // Every route below inherits the authorization policy from this group, so none of them
        // sets its own.
        var group = app.MapGroup("/bff")
            .RequireAuthorization("teldabex:console");

        group.MapPost("/scep-endpoints/{id:guid}/tokens",
            async (Guid id, CreateScepTokensRequest body,
                   IScepEndpointRepository endpoints, IScepChallengeRepository challenges, IAuditRepository audit,
                   HttpContext http, CancellationToken ct) =>
            {
                var endpoint = await endpoints.GetByIdAsync(id, ct);
                if (endpoint is null) return Results.NotFound();

                // A null Count also fails the range pattern, so a missing value gets 400, as do 0
                // and 101; this is what lets the loop below use Count!.Value.
                if (body.Count is not (>= MinCount and <= MaxCount))
                    return Results.Problem($"Count must be between {MinCount} and {MaxCount}.", statusCode: 400);
                if (body.ExpiryMinutes is not (>= MinExpiryMinutes and <= MaxExpiryMinutes))
                    return Results.Problem($"ExpiryMinutes must be between {MinExpiryMinutes} and {MaxExpiryMinutes}.", statusCode: 400);

                // Blank hints are stored as null and others are trimmed, so "  " becomes null and
                // " pc-7 " becomes "pc-7".
                var deviceHint = string.IsNullOrWhiteSpace(body.DeviceHint) ? null : body.DeviceHint.Trim();
                string? expectedValue = null;
                // An identity value is kept only when a field is chosen. With no field, any
                // supplied value is dropped; with a field, a blank or missing value gets 400.
                if (body.ExpectedIdentityField is not null)
                {
                    expectedValue = body.ExpectedIdentityValue?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(expectedValue))
                        return Results.Problem("ExpectedIdentityValue is required when ExpectedIdentityField is set.", statusCode: 400);
                }
                // The time is taken once, so every token in the batch shares the same expiry;
                // ExpiryMinutes 60 at 12:00 UTC gives 13:00 for all of them.
                var now = DateTime.UtcNow;

                var items = new List<(Guid Id, string Password, DateTime ExpiresAt)>();
                // Tokens are created one call at a time, so if a call fails, the tokens already
                // created remain and no audit entry is written.
                for (var i = 0; i < body.Count!.Value; i++)
                {
                    var created = await challenges.CreateOneTimeAsync(
                        endpoint, deviceHint, now.AddMinutes(body.ExpiryMinutes!.Value),
                        body.ExpectedIdentityField, expectedValue, ct);
                    items.Add(created);
                }

                // One audit entry covers the whole batch and is written after all tokens exist; a
                // caller with no identity name is recorded as "admin".
                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "ScepEnrollmentToken.Created",
                    ActorIdentity = http.User.Identity?.Name ?? "admin",
                    ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                    ResourceId = id,
                    ResourceType = "ScepEndpoint",
                    Description = $"Issued {body.Count} SCEP enrollment token(s){(deviceHint is null ? "" : $" for hint '{deviceHint}'")} on endpoint '{endpoint.Name}' (Id={id}), expiring in {body.ExpiryMinutes} minute(s).",
                }, ct);

                // This response is the only place the plaintext token values are returned; the
                // list route leaves them out.
                return Results.Ok(items.Select(m => new
                {
                    id = m.Id, token = m.Password, deviceHint = deviceHint, expiresAt = m.ExpiresAt, expectedIdentityField = body.ExpectedIdentityField, expectedIdentityValue = expectedValue,
                }));
            });

        group.MapGet("/scep-endpoints/{id:guid}/tokens",
            async (Guid id, IScepEndpointRepository endpoints, IScepChallengeRepository challenges, CancellationToken ct) =>
            {
                var endpoint = await endpoints.GetByIdAsync(id, ct);
                if (endpoint is null) return Results.NotFound();

                // Listing writes no audit entry, and every row's status is judged against the same
                // timestamp.
                var tokens = await challenges.GetByEndpointIdAsync(id, ct);
                var now = DateTime.UtcNow;
                return Results.Ok(tokens.Select(c => MapScepToken(c, now)));
            });

        group.MapDelete("/scep-endpoints/{id:guid}/tokens/{tokenId:guid}",
            async (Guid id, Guid tokenId, IScepChallengeRepository challenges, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
            {
                var challenge = await challenges.GetByIdAsync(tokenId, ct);
                // A token that belongs to another endpoint answers 404 just like a missing one, so
                // the route id must match the token's own endpoint.
                if (challenge is null || challenge.ScepEndpointId != id) return Results.NotFound();

                // Only consumed tokens are refused here; a token that is merely expired or already
                // revoked still passes this check.
                if (challenge.ConsumedAt is not null)
                    return Results.Problem("This token has already been consumed and issued a certificate — there is nothing left to revoke.", statusCode: 400);

                // Revocation is stored before the audit write, so the entry records a change that
                // has already happened.
                await challenges.RevokeAsync(tokenId, DateTime.UtcNow, ct);

                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "ScepEnrollmentToken.Revoked",
                    ActorIdentity = http.User.Identity?.Name ?? "admin",
                    ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                    ResourceId = tokenId,
                    ResourceType = "ScepChallenge",
                    Description = $"SCEP enrollment token revoked{(string.IsNullOrWhiteSpace(challenge.DeviceHint) ? "" : $" (hint '{challenge.DeviceHint}')")}.",
                }, ct);
                return Results.NoContent();
            });
    }

    /// <summary>
    /// Status is picked in a fixed order: consumed wins over revoked, and revoked over expired. A
    /// token that is revoked and past its expiry shows "Revoked", and one expiring exactly at now
    /// already shows "Expired".
    /// </summary>
    private static object MapScepToken(ScepChallenge c, DateTime now) =>
        new
        {
            id = c.Id, deviceHint = c.DeviceHint,
            createdAt = c.CreatedAt, createdBy = c.CreatedBy, expiresAt = c.ExpiresAt, consumedAt = c.ConsumedAt, issuedCertificateSerial = c.IssuedCertificateSerial, isRevoked = c.IsRevoked, revokedAt = c.RevokedAt,
            expectedIdentityField = c.ExpectedIdentityField, expectedIdentityValue = c.ExpectedIdentityValue,
            status = c.ConsumedAt is not null ? "Consumed" : c.IsRevoked ? "Revoked" : c.ExpiresAt <= now ? "Expired" : "Pending",
        };
}

/// <summary>
/// Count and ExpiryMinutes are nullable, so a missing JSON value arrives as null and is rejected by
/// the range checks.
/// </summary>
public sealed record CreateScepTokensRequest(int? Count, string? DeviceHint, int? ExpiryMinutes, ScepIdentityField? ExpectedIdentityField = null, string? ExpectedIdentityValue = null);
