/*
 * Maps an admin-only POST that checks the passphrase, has the backup service write an encrypted
 * file, audits the exported and skipped CA key counts, then streams the file back. The audit entry
 * is written only after the backup succeeds, and before the file is opened.
 */
using System.Security.Claims;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static class BffBackupEndpoints
{
    public static void MapBffBackupEndpoints(this WebApplication app)
    {
        app.MapGroup("/bff/backup")
            .RequireAuthorization("teldabex:admin")
            .MapPost("/",
                async (
                    CreateBackupRequest req,
                    IBackupService backup,
                    IAuditRepository audit,
                    HttpContext http,
                    ILogger<Program> logger,
                    CancellationToken ct) =>
                {
                    // Null, whitespace-only or too-short input gets a 400, so an 11-character
                    // passphrase is rejected and a 12-character one is accepted.
                    if (string.IsNullOrWhiteSpace(req.Passphrase) || req.Passphrase.Length < 12)
                    {
                        return Results.BadRequest(new { error = "Backup passphrase must be at least 12 characters." });
                    }

                    BackupResult result;
                    // Only an InvalidOperationException becomes a 500 problem carrying its
                    // message; any other exception propagates.
                    try
                    {
                        result = await backup.CreateBackupAsync(req.Passphrase, ct);
                    }
                    catch (InvalidOperationException ex)
                    {
                        logger.LogError(ex, "Backup failed");
                        return Results.Problem(ex.Message, statusCode: 500, title: "Backup failed");
                    }

                    // Uses the literal "admin" when the principal has no name.
                    var actor = http.User.Identity?.Name ?? "admin";
                    try
                    {
                        await audit.AddAsync(new AuditLogEntry
                        {
                            EventType = "Backup.Created",
                            ActorIdentity = actor,
                            ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                            ResourceType = "Backup",
                            Description = $"Encrypted backup created ({result.CaKeyCount} CA key(s) exported, " +
                                          $"{result.SkippedKeyCount} skipped)."
                        }, ct);
                    }
                    catch
                    {
                        File.Delete(result.FilePath);
                        throw;
                    }

                    // DeleteOnClose removes the file when Results.File disposes the stream after
                    // writing it, and FileShare.None keeps other opens out meanwhile.
                    var stream = new FileStream(result.FilePath, FileMode.Open, FileAccess.Read,
                        FileShare.None, bufferSize: 1024 * 1024,
                        options: FileOptions.DeleteOnClose | FileOptions.Asynchronous);

                    return Results.File(stream, "application/octet-stream", result.SuggestedFileName);
                });
    }

    private sealed record CreateBackupRequest(string Passphrase);
}
