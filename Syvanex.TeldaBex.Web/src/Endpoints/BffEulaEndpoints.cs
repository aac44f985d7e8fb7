/*
 * Maps admin-only routes under /bff/eula: GET returns version 1.4 with the agreement body read
 * from an embedded resource, and POST records acceptance. Acceptance is refused with 409 unless
 * the client sends exactly the served version, so a page loaded before the version changed cannot
 * accept the newer text. On success the acceptance is stored in system settings before the audit
 * entry is written.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

using EndpointRouteBuilderExtensions = Microsoft.AspNetCore.Builder.EndpointRouteBuilderExtensions;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static class BffEulaEndpoints
{
    public static void MapBffEulaEndpoints(this WebApplication app)
    {
        var group = EndpointRouteBuilderExtensions.MapGroup(app, "/bff/eula")
            .RequireAuthorization("teldabex:admin");
        group.MapGet("/", () => Results.Ok(new { version = "1.4", text = LoadText() }));
        group.MapPost("/accept", async (EulaAcceptRequest req, ISystemSettingsRepository settings,
            IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Only surrounding whitespace is trimmed, and the comparison is case-sensitive; a null
            // Version never matches, so it also gets 409.
            if (!string.Equals(req.Version?.Trim(), "1.4", StringComparison.Ordinal))
                return Results.Problem(
                    "This server now carries version 1.4. Reload the page and read the current version before accepting.",
                    statusCode: StatusCodes.Status409Conflict,
                    title: "This agreement version is out of date");

            // Falls back to "admin" when the signed-in principal has no name.
            var who = http.User.Identity?.Name ?? "admin";
            await settings.AcceptEulaAsync("1.4", who, ct);
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "Eula.Accepted",
                ActorIdentity = who,
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceType = "Eula",
                Description = "Accepted the Syvanex TeldaBex End-User Licence Agreement, version 1.4."
            }, ct);
            return Results.Ok(new { version = "1.4", acceptanceRequired = false });
        });

    }
    public static string LoadText()
    {
        using var stream = typeof(BffEulaEndpoints).Assembly.GetManifestResourceStream("EulaText.md");
        // A missing resource gives an empty body instead of an error.
        if (stream is null) return string.Empty;
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd().Replace("\r\n", "\n");
        // Line endings are normalised first so the separator also matches CRLF files; everything
        // up to and including the first "---" line is dropped, and without one the whole text is
        // kept.
        var cut = text.IndexOf("\n---\n", StringComparison.Ordinal);
        return (cut < 0 ? text : text[(cut + "\n---\n".Length)..]).Trim();
    }
}
public sealed record EulaAcceptRequest(string Version);
