/*
 * Provides the console's cookie-authenticated routes under /bff to produce a downloadable
 * installer zip tied to a newly created install token, to list every token with computed status
 * flags, and to revoke one by id. The create route checks the request bounds and hands bundle
 * building to the installer service. It then writes an audit entry and streams the generated file,
 * which is removed from disk once the response stream closes. Listing and revoking go through the
 * token repository, and a revocation is audited with the token's use count at that moment.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.Infrastructure;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// Cookie-session endpoints that build a one-off, personalised MSI bundle
/// for agent onboarding, and list or revoke the install tokens behind them.
public static class BffAgentInstallerEndpoints
{
    public static void MapBffAgentInstallerEndpoints(this WebApplication app)
    {
        // Every route below inherits the teldabex:console policy from this group, so none of the
        // handlers checks authorisation itself.
        var group = app.MapGroup("/bff").RequireAuthorization("teldabex:console");

        group.MapPost("/downloads/agents/personalised", async (
            PersonalisedInstallerBody body,
            IPersonalisedInstallerService installers,
            IAuditRepository audit,
            Microsoft.AspNetCore.Http.HttpContext http,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // Both bounds are inclusive: 1 and 90 pass, while 0 or 91 is rejected before any token
            // or file exists.
            if (body.ValidityDays < 1 || body.ValidityDays > PersonalisedInstallerService.MaxValidityDays)
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "validityDays must be between 1 and 90.",
                });
            if (body.MaxUses < 1 || body.MaxUses > PersonalisedInstallerService.MaxUsesCeiling)
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    error = "maxUses must be between 1 and 500.",
                });

            // When the principal carries no name, the literal admin is used, so the token creator
            // and the audit actor are never null.
            var actor = http.User.Identity?.Name ?? "admin";
            PersonalisedInstallerResult result;
            // A PersonalisedInstallerException counts as a caller error and its message goes back
            // as a 400; any other exception is logged and becomes a 500 problem response.
            try
            {
                result = await installers.CreateAsync(new PersonalisedInstallerRequest(
                    body.Label, body.ValidityDays, body.MaxUses, body.ReplaceIdentity), actor, ct);
            }
            catch (PersonalisedInstallerException ex)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Personalised installer creation failed");
                return Microsoft.AspNetCore.Http.Results.Problem(
                    ex.Message, statusCode: 500, title: "Personalised installer failed");
            }

            // The audit entry is written only after creation succeeded and before the file is
            // opened. Its text shows just the token prefix, the use cap and the expiry date
            // formatted as yyyy-MM-dd.
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "AgentInstallToken.Created",
                ActorIdentity = actor,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = result.TokenId,
                ResourceType = nameof(AgentInstallToken),
                Description = $"Personalised agent installer generated with scoped token " +
                              $"'{result.TokenPrefix}…' (max {result.MaxUses} enrolment(s), " +
                              $"expires {result.ExpiresAt:yyyy-MM-dd}), bundling {result.MsiFileName}.",
            }, ct);

            // DeleteOnClose removes the temporary bundle when the file result disposes the stream
            // after sending it, and FileShare.None keeps other openers out until then; the buffer
            // is 1 MiB.
            var stream = new FileStream(
                result.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.None, 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            return Microsoft.AspNetCore.Http.Results.File(
                stream, "application/zip", result.SuggestedFileName);
        });

        // ---- live token list ---------------------

        group.MapGet("/agent-install-tokens", async (
            IAgentInstallTokenRepository tokens, CancellationToken ct) =>
        {
            // One timestamp is taken for the whole list, so the usable, expired and exhausted
            // flags of every row are judged against the same instant.
            var now = DateTime.UtcNow;
            var rows = await tokens.GetAllAsync(ct);
            return Microsoft.AspNetCore.Http.Results.Ok(rows.Select(t => MapInstallToken(t, now)));
        });

        group.MapDelete("/agent-install-tokens/{id:guid}", async (
            Guid id,
            IAgentInstallTokenRepository tokens,
            IAuditRepository audit,
            Microsoft.AspNetCore.Http.HttpContext http,
            CancellationToken ct) =>
        {
            // The lookup gives a 404 for an unknown id and supplies the prefix, label and counts
            // used in the audit text.
            var token = await tokens.GetByIdAsync(id, ct);
            if (token is null) return Microsoft.AspNetCore.Http.Results.NotFound();

            // This handler does not check IsRevoked first, so a second delete of the same id
            // reaches the repository again and writes another audit entry.
            await tokens.RevokeAsync(id, DateTime.UtcNow, ct);
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "AgentInstallToken.Revoked",
                ActorIdentity = http.User.Identity?.Name ?? "admin",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceId = id,
                ResourceType = nameof(AgentInstallToken),
                Description = $"Install token '{token.TokenPrefix}…'"
                            + (string.IsNullOrWhiteSpace(token.Label) ? "" : $" ({token.Label})")
                            + $" revoked after {token.UseCount} of {token.MaxUses} use(s).",
            }, ct);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        });
    }

    /// <summary>
    /// Shapes a token for JSON. isExpired counts a token that expires exactly at now as expired,
    /// and isExhausted becomes true once the uses reach the cap, for example 10 of 10. isUsable
    /// comes from the model and is computed apart from these two flags.
    /// </summary>
    private static object MapInstallToken(AgentInstallToken t, DateTime now) => new
    {
        id = t.Id,
        tokenPrefix = t.TokenPrefix,
        label = t.Label,
        createdAt = t.CreatedAt,
        createdBy = t.CreatedBy,
        expiresAt = t.ExpiresAt,
        maxUses = t.MaxUses,
        useCount = t.UseCount,
        lastUsedAt = t.LastUsedAt,
        lastUsedByFqdn = t.LastUsedByFqdn,
        lastUsedIpAddress = t.LastUsedIpAddress,
        isRevoked = t.IsRevoked,
        revokedAt = t.RevokedAt,
        isUsable = t.IsUsable(now),
        isExpired = t.ExpiresAt <= now,
        isExhausted = t.UseCount >= t.MaxUses,
    };
}

/// Body of the personalised-installer request. `ReplaceIdentity` is
/// off by default.
public sealed record PersonalisedInstallerBody(
    string? Label,
    int ValidityDays,
    int MaxUses,
    bool ReplaceIdentity = false);
