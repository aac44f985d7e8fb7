/*
 * Minimal-API routes under /bff, all requiring the teldabex:console policy, let an operator inspect
 * and manage the agent identity CA and rotate a CA's SCEP RA certificate. Each mutating route
 * calls the CA service first, then writes an audit entry through AuditAsync, then logs a warning
 * naming the acting user. If the service call throws, neither the audit entry nor the log is
 * written. Renew keeps the key, rotate creates a new generation while the old one stays trusted,
 * and retire-superseded follows once agents have moved over.
 */
using System.Security.Claims;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static class BffAgentCaEndpoints
{
    /// <summary>
    /// Bound from the JSON body of both renew and rotate; ValidityYears is optional and
    /// range-checked by each handler.
    /// </summary>
    private sealed record AgentCaRenewRequest(int? ValidityYears);

    public static void MapAgentCaEndpoints(this WebApplication app)
    {
        var bff = app.MapGroup("/bff").RequireAuthorization("teldabex:console");

        // Projects generations into an anonymous shape so only these fields are serialised,
        // including each one's issuing and retired flags and its SCEP RA expiry.
        bff.MapGet("/agent-ca/status", async (IAgentIdentityCaService agentCa, CancellationToken ct) =>
        {
            var s = await agentCa.GetStatusAsync(ct);
            return Results.Ok(new
            {
                rolloverInProgress = s.RolloverInProgress,
                generations        = s.Generations.Select(g => new
                {
                    id      = g.Id,
                    name    = g.Name,
                    thumbprint = g.Thumbprint,
                    notBefore  = g.NotBefore,
                    notAfter   = g.NotAfter,
                    isIssuing  = g.IsIssuing,
                    isRetired  = g.IsRetired,
                    scepRaNotAfter = g.ScepRaNotAfter,
                }),
            });
        });

        bff.MapPost("/agent-ca/renew", async (AgentCaRenewRequest req,
            IAgentIdentityCaService agentCa, IAuditRepository audit,
            HttpContext ctx, ILogger<Program> logger, CancellationToken ct) =>
        {
            // A value outside 1–30, a missing value or a missing body falls back to 10: 5 stays 5,
            // while 0, 31 or null give 10.
            var years = req?.ValidityYears is > 0 and <= 30 ? req.ValidityYears.Value : 10;
            await agentCa.RenewSameKeyAsync(years, ct);
            await AuditAsync(audit, ctx, "AgentCa.Renewed", $"Agent Identity CA renewed (same key) for {years} years.", ct);
            logger.LogWarning("Agent Identity CA renewed (same key) by {User}", ctx.User.Identity?.Name);
            return Results.Ok(new { message = $"Agent Identity CA renewed (same key) for {years} years." });
        });

        bff.MapPost("/agent-ca/rotate", async (AgentCaRenewRequest req,
            IAgentIdentityCaService agentCa, IAuditRepository audit,
            HttpContext ctx, ILogger<Program> logger, CancellationToken ct) =>
        {
            var years = req?.ValidityYears is > 0 and <= 30 ? req.ValidityYears.Value : 10;
            // The returned CA supplies the new generation's Id for both the audit text and the
            // response.
            var ca = await agentCa.RotateRekeyAsync(years, ct);
            await AuditAsync(audit, ctx, "AgentCa.Rotated",
                $"Agent Identity CA rekeyed (new generation {ca.Id}). Old generation kept trusted for rollover.", ct);
            logger.LogWarning("Agent Identity CA rekeyed by {User}; new generation {Id}", ctx.User.Identity?.Name, ca.Id);
            return Results.Ok(new
            {
                message    = "Agent Identity CA rekeyed. Existing agents will adopt the new CA and re-key over their next heartbeats. " +
                             "Once they have all migrated, run 'Retire superseded' and restart the app.",
                newGenerationId = ca.Id,
            });
        });

        bff.MapPost("/agent-ca/retire-superseded", async (IAgentIdentityCaService agentCa,
            IAuditRepository audit, HttpContext ctx, ILogger<Program> logger, CancellationToken ct) =>
        {
            // The number of generations retired picks the message: 0 reports nothing to retire,
            // and anything higher tells the operator to restart.
            var retired = await agentCa.RetireSupersededAsync(ct);
            await AuditAsync(audit, ctx, "AgentCa.SupersededRetired", $"Retired {retired} superseded Agent Identity CA generation(s).", ct);
            logger.LogWarning("Retired {Count} superseded Agent Identity CA generation(s) by {User}", retired, ctx.User.Identity?.Name);
            return Results.Ok(new
            {
                retired,
                message = retired == 0
                    ? "No superseded generations to retire."
                    : $"Retired {retired} superseded generation(s). Restart the app so the agent-port TLS " +
                      "listener is re-issued from the current issuing CA.",
            });
        });

        // The guid route constraint means a malformed id does not match this route at all.
        bff.MapPost("/cas/{id:guid}/rotate-scep-ra", async (Guid id,
            ICaRepository caRepo, ICaEngine caEngine, IAuditRepository audit,
            HttpContext ctx, ILogger<Program> logger, CancellationToken ct) =>
        {
            var ca = await caRepo.GetByIdAsync(id, ct);
            // An unknown id returns 404 before anything is rotated or audited.
            if (ca is null) return Results.NotFound();
            await caEngine.RotateScepRaCertAsync(ca, ct);
            await AuditAsync(audit, ctx, "Ca.ScepRaRotated", $"Rotated SCEP RA certificate for CA '{ca.Name}' ({ca.Id}).", ct);
            logger.LogWarning("Rotated SCEP RA cert for CA {Id} by {User}", ca.Id, ctx.User.Identity?.Name);
            return Results.Ok(new { message = $"SCEP RA certificate rotated for '{ca.Name}'." });
        });
    }

    /// <summary>
    /// The actor is the identity name, else the NameIdentifier claim, else the literal unknown; the
    /// IP address is null when the connection has none.
    /// </summary>
    private static Task AuditAsync(Syvanex.TeldaBex.Core.Abstractions.IAuditRepository audit, HttpContext ctx,
        string eventType, string description, CancellationToken ct)
        => audit.AddAsync(new Syvanex.TeldaBex.Core.Models.AuditLogEntry
        {
            EventType     = eventType,
            ActorIdentity = ctx.User.Identity?.Name ?? ctx.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "unknown",
            ActorIpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
            Description   = description,
        }, ct);
}
