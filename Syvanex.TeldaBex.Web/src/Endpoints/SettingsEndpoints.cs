/*
 * Registers the admin settings API as minimal-API lambdas under one route group, each resolving
 * its services per request. Certificate routes hand uploads to SigningCertificateService and turn
 * days-to-expiry into a status band. CRL routes read the single AppSettings row, or fall back to
 * defaults, and update it through GetOrCreateAppSettingsAsync, which survives concurrent first
 * inserts. Alert-routing routes list rows and bulk-set their SendEmail flags. Mail routes read
 * through MailSettingsProvider, merge blank secrets with the stored ones before saving, and write
 * audit entries for provider and sender changes, test sends and token refreshes.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.StaticFiles;
using Syvanex.TeldaBex.Core;
using Syvanex.TeldaBex.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Syvanex.TeldaBex.Data.Models;
using Syvanex.TeldaBex.Web.Services;
using Syvanex.TeldaBex.Web.Services.Crl;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal static class SettingsEndpoints
{
    /// <summary>
    /// Every route below inherits the /api/settings prefix and the RequireAdmin policy from the
    /// group.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/settings")
            .RequireAdmin();

        group.MapGet("/signing-certificate", async (SigningCertificateService svc, CancellationToken ct) =>
        {
            // When hasCert is false the other tuple values are never read.
            var (hasCert, thumbprint, subject, notAfter, daysUntilExpiration) = await svc.GetCertificateInfoAsync(ct);
            if (!hasCert)
                return Results.Ok(new { hasCert = false, message = "No certificate uploaded yet." });

            // Arms are tested top to bottom, so each bound only catches what the earlier ones let
            // through: -1 gives expired, 0 and 30 give soon, 31 and 90 give plan, 91 gives ok.
            var (status, statusMessage) = daysUntilExpiration switch
            {
                < 0 => ("expired", "Certificate has expired."),
                <= 30 => ("soon", $"Certificate expires in {daysUntilExpiration} days."),
                <= 90 => ("plan", $"Certificate expires in {daysUntilExpiration} days — plan renewal."),
                _ => ("ok", $"Certificate valid for {daysUntilExpiration} days.")
            };

            return Results.Ok(new
            {
                hasCert = true, thumbprint, subject,
                notAfter = notAfter.ToString("u"),
                daysUntilExpiration,
                status, statusMessage
            });
        });

        group.MapPost("/signing-certificate", async (UploadPfxRequest req, SigningCertificateService svc, CancellationToken ct) =>
        {
            try
            {
                // Decoding runs before ReplaceAsync, so bad base64 throws FormatException without
                // touching the stored certificate; exceptions other than the two caught below are
                // not turned into a 400.
                var info = await svc.ReplaceAsync(Convert.FromBase64String(req.PfxBase64), req.Password, ct);
                return Results.Ok(new
                {
                    hasCert = true, thumbprint = info.Thumbprint,
                    notAfter = info.NotAfter.ToString("u")
                });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (FormatException)
            {
                return Results.BadRequest(new { error = "Invalid base64 content." });
            }
        });

        // ----- CRL settings -----

        group.MapGet("/crl", async (AppDbContext db, CancellationToken ct) =>
        {
            // Reading never creates the row; with no row each field falls back to its default,
            // matching what GetOrCreateAppSettingsAsync would insert.
            var settings = await db.AppSettings.FirstOrDefaultAsync(ct);
            return Results.Ok(new
            {
                fullCrlValidityHours = settings?.FullCrlValidityHours ?? AppSettings.DefaultFullValidityHours,
                deltaCrlValidityHours = settings?.DeltaCrlValidityHours ?? AppSettings.DefaultDeltaValidityHours,
                regenAfterFraction = settings?.RegenAfterFraction ?? AppSettings.DefaultRegenAfterFraction,
                checkIntervalSeconds = settings?.CheckIntervalSeconds ?? CrlRegenerationScheduler.DefaultCheckIntervalSeconds
            });
        });

        group.MapPost("/crl", async (UpdateCrlSettingsRequest req, AppDbContext db, CancellationToken ct) =>
        {
            // The first failing check wins; for example a fraction of 1.0 or an interval of 59 is
            // rejected, while 0.5 and 60 pass.
            if (req.FullCrlValidityHours <= 0 || req.DeltaCrlValidityHours <= 0)
                return Results.BadRequest(new { error = "Validity periods must be greater than zero." });
            if (req.RegenAfterFraction is <= 0 or >= 1)
                return Results.BadRequest(new { error = "Regeneration fraction must be between 0 and 1 (exclusive)." });
            if (req.CheckIntervalSeconds is < 60 or > 86_400)
                return Results.BadRequest(new { error = "Check interval must be between 60 and 86400 seconds." });

            // On a first-ever save this inserts a row of defaults, which the assignments below
            // then overwrite in a second save.
            var settings = await GetOrCreateAppSettingsAsync(db, ct);
            settings.FullCrlValidityHours = req.FullCrlValidityHours;
            settings.DeltaCrlValidityHours = req.DeltaCrlValidityHours;
            settings.RegenAfterFraction = req.RegenAfterFraction;
            settings.CheckIntervalSeconds = req.CheckIntervalSeconds;
            await db.SaveChangesAsync(ct);

            // The response echoes the stored values so the client can refresh its form from them.
            return Results.Ok(new
            {
                fullCrlValidityHours = settings.FullCrlValidityHours,
                deltaCrlValidityHours = settings.DeltaCrlValidityHours,
                regenAfterFraction = settings.RegenAfterFraction,
                checkIntervalSeconds = settings.CheckIntervalSeconds
            });
        });

        // ----- Alert routing (table-driven listener) -----

        group.MapGet("/alert-routing", async (AppDbContext db, CancellationToken ct) =>
        {
            // Enabled rows map to 0 and disabled to 1, so enabled rows come first, then by
            // DisplayOrder, with Key breaking ties; the projection runs in the query, so only
            // these columns are read.
            var rows = await db.AlertRoutings
                .OrderBy(r => r.IsEnabled ? 0 : 1)
                .ThenBy(r => r.DisplayOrder)
                .ThenBy(r => r.Key)
                .Select(r => new
                {
                    id = r.Id, key = r.Key, displayName = r.DisplayName,
                    description = r.Description, severity = r.Severity, sendEmail = r.SendEmail,
                    isBuiltIn = r.IsBuiltIn, isEnabled = r.IsEnabled, displayOrder = r.DisplayOrder
                })
                .ToListAsync(ct);
            return Results.Ok(new { rows });
        });

        group.MapPost("/alert-routing", async (UpdateAlertRoutingRequest req, AppDbContext db, CancellationToken ct) =>
        {
            // Unknown ids are skipped silently, and an empty list still saves and returns 200; if
            // an id repeats, the loop assigns in request order, so the last entry wins.
            var ids = req.Rows.Select(r => r.Id).ToList();
            // One query loads every matching row as tracked entities, so the assignments in the
            // loop are persisted by the single SaveChangesAsync.
            var existing = await db.AlertRoutings.Where(r => ids.Contains(r.Id)).ToDictionaryAsync(r => r.Id, ct);
            foreach (var incoming in req.Rows)
            {
                if (!existing.TryGetValue(incoming.Id, out var row)) continue;
                row.SendEmail = incoming.SendEmail;
            }
            await db.SaveChangesAsync(ct);
            return Results.Ok();
        });

        // ----- Mail settings -----

        group.MapGet("/mail", async (MailSettingsProvider provider, CancellationToken ct) =>
        {
            // Secrets leave only as has* flags, which is why the POST handler treats an empty
            // secret as "unchanged".
            var (settings, _) = await provider.GetAsync(ct);
            return Results.Ok(new
            {
                provider = settings.Provider.ToString(),
                fromName = settings.FromName,
                fromAddress = settings.FromAddress,
                toAddresses = settings.ToAddresses,
                smtpHost = settings.SmtpHost,
                smtpPort = settings.SmtpPort,
                smtpUseTls = settings.SmtpUseTls,
                smtpUsername = settings.SmtpUsername,
                hasSmtpPassword = !string.IsNullOrEmpty(settings.SmtpPassword),
                googleClientId = settings.GoogleClientId,
                hasGoogleClientSecret = !string.IsNullOrEmpty(settings.GoogleClientSecret),
                hasGoogleRefreshToken = !string.IsNullOrEmpty(settings.GoogleRefreshToken),
                microsoftClientId = settings.MicrosoftClientId,
                microsoftTenantId = settings.MicrosoftTenantId,
                hasMicrosoftClientSecret = !string.IsNullOrEmpty(settings.MicrosoftClientSecret),
                webBaseUrl = settings.WebBaseUrl
            });
        });

        group.MapPost("/mail", async (
            UpdateMailSettingsRequest req, MailSettingsProvider provider,
            AuditService audit, ClaimsPrincipal actor,
            HttpContext http, CancellationToken ct) =>
        {
            // The name is matched ignoring case, so "smtp" and "SMTP" both map to the same kind.
            if (!Enum.TryParse<MailProviderKind>(req.Provider, ignoreCase: true, out var kind))
                return Results.BadRequest(new { error = "Provider must be SMTP, GOOGLE, or MICROSOFT." });

            // OAuth secrets are blanked at the response side, so empty from the form means "keep existing".
            var (current, db) = await provider.GetAsync(ct);
            // WebBaseUrl has no request field, so it is carried over from the stored settings.
            var next = new DbMailSettings
            {
                Provider = kind,
                FromName = req.FromName,
                FromAddress = req.FromAddress,
                ToAddresses = req.ToAddresses,
                SmtpHost = req.SmtpHost,
                SmtpPort = req.SmtpPort,
                SmtpUseTls = req.SmtpUseTls,
                SmtpUsername = req.SmtpUsername,
                SmtpPassword = !string.IsNullOrEmpty(req.SmtpPassword) ? req.SmtpPassword : current.SmtpPassword,
                GoogleClientId = req.GoogleClientId,
                GoogleClientSecret = !string.IsNullOrEmpty(req.GoogleClientSecret) ? req.GoogleClientSecret : current.GoogleClientSecret,
                GoogleRefreshToken = !string.IsNullOrEmpty(req.GoogleRefreshToken) ? req.GoogleRefreshToken : current.GoogleRefreshToken,
                MicrosoftClientId = req.MicrosoftClientId,
                MicrosoftTenantId = req.MicrosoftTenantId,
                MicrosoftClientSecret = !string.IsNullOrEmpty(req.MicrosoftClientSecret) ? req.MicrosoftClientSecret : current.MicrosoftClientSecret,
                WebBaseUrl = current.WebBaseUrl
            };
            // SaveAsync returns the names of the fields it changed; only "provider" and
            // "fromAddress" are looked at here.
            List<string> changed;
            try
            {
                // Any exception from saving becomes a 400 carrying its message, and no audit entry
                // is written.
                changed = await provider.SaveAsync(next, ct);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }

            // The from value comes from current, loaded before the save, so the audit records the
            // actual old and new provider.
            if (changed.Contains("provider")) await audit.WriteAsync(actor, AuditAction.MailProviderChanged, null,
                new { from = current.Provider.ToString(), to = kind.ToString() }, http.ResolveClientIp(), http.ResolveUserAgent(), ct);
            if (changed.Contains("fromAddress")) await audit.WriteAsync(actor, AuditAction.MailFromAddressChanged, null,
                new { from = current.FromAddress, to = next.FromAddress }, http.ResolveClientIp(), http.ResolveUserAgent(), ct);
            return Results.Ok();
        });

        group.MapPost("/mail/test", async (
            MailTestRequest req, IMailService mail, AuditService audit, ClaimsPrincipal actor,
            HttpContext http, CancellationToken ct) =>
        {
            // Whitespace-only recipients are rejected like empty ones.
            if (string.IsNullOrWhiteSpace(req.ToAddress))
                return Results.BadRequest(new { error = "Recipient is required." });

            const string subject = "TeldaBex web — mail test";
            const string body = "If you can read this, TeldaBex web's outbound mail is working.";
            // SendAsync reports success as a bool; the result is audited as sent or failed and
            // returned inside a 200 either way, so a failed send is not an HTTP error.
            var ok = await mail.SendAsync([req.ToAddress], subject, body, ct);
            await audit.WriteAsync(actor, ok ? AuditAction.MailTestSent : AuditAction.MailTestFailed,
                null, new { to = req.ToAddress }, http.ResolveClientIp(), http.ResolveUserAgent(), ct);
            return Results.Ok(new { ok });
        });

        group.MapPost("/mail/refresh-google-token", async (
            MailSettingsProvider provider, RefreshMailCredentialsJob job,
            AuditService audit, ClaimsPrincipal actor, HttpContext http, CancellationToken ct) =>
        {
            var (settings, _) = await provider.GetAsync(ct);
            // RefreshAsync takes no provider argument, so this guard is what limits it to Google
            // being active; the Microsoft route below makes the same call behind its own guard.
            if (settings.Provider != MailProviderKind.Google)
                return Results.BadRequest(new { error = "Google provider is not the active mail provider." });
            await job.RefreshAsync(ct);
            // The audit entry is written only after RefreshAsync completes; if it throws, nothing
            // is recorded.
            await audit.WriteAsync(actor, AuditAction.MailGoogleTokenRefreshed, null, null,
                http.ResolveClientIp(), http.ResolveUserAgent(), ct);
            return Results.Ok();
        });

        group.MapPost("/mail/refresh-microsoft-token", async (
            MailSettingsProvider provider, RefreshMailCredentialsJob job,
            AuditService audit, ClaimsPrincipal actor, HttpContext http, CancellationToken ct) =>
        {
            var (settings, _) = await provider.GetAsync(ct);
            if (settings.Provider != MailProviderKind.Microsoft)
                return Results.BadRequest(new { error = "Microsoft provider is not the active mail provider." });
            await job.RefreshAsync(ct);
            await audit.WriteAsync(actor, AuditAction.MailMicrosoftTokenRefreshed, null, null,
                http.ResolveClientIp(), http.ResolveUserAgent(), ct);
            return Results.Ok();
        });
    }

    /// <summary>
    /// Returns the single AppSettings row, inserting one filled with defaults if none exists; each
    /// loop pass rereads first, so a row inserted by a concurrent request is picked up.
    /// </summary>
    private static async Task<AppSettings> GetOrCreateAppSettingsAsync(AppDbContext db, CancellationToken ct)
    {
        const int maxAttempts = 5;
        var attempt = 0;
        while (true)
        {
            var settings = await db.AppSettings.FirstOrDefaultAsync(ct);
            if (settings is not null) return settings;

            var now = DateTime.UtcNow;
            db.AppSettings.Add(new AppSettings
            {
                FullCrlValidityHours = AppSettings.DefaultFullValidityHours,
                DeltaCrlValidityHours = AppSettings.DefaultDeltaValidityHours,
                RegenAfterFraction = AppSettings.DefaultRegenAfterFraction,
                CheckIntervalSeconds = CrlRegenerationScheduler.DefaultCheckIntervalSeconds,
                CreatedAt = now,
                UpdatedAt = now
            });

            try
            {
                await db.SaveChangesAsync(ct);
                // The row is re-read after inserting so the caller gets it as the database now
                // holds it.
                return await db.AppSettings.FirstAsync(ct);
            }
            // Two first-time writes can race on the singleton id. The PK violation means a sibling
            // transaction already inserted the row; detach the loser's pending insert and re-read.
            // Cap retries in case of a schema bug or pathological race.
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation, ConstraintName: "pk_app_settings" })
            {
                // Attempts 1 to 4 clear and loop; the fifth unique-key failure rethrows to the
                // caller.
                attempt++;
                if (attempt >= maxAttempts) throw;
                // Without detaching, the failed Added entity would stay tracked and the next
                // SaveChangesAsync would repeat the same insert; Clear also drops every other
                // tracked entity, and the CRL handler has none tracked at that point.
                db.ChangeTracker.Clear();
            }
        }
    }
}
