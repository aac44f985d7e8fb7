/*
 * Holds a certificate signing request made through the portal, along with its owner, PEM text,
 * encrypted private key and optional subject JSON.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class PortalCsrRequest
{
    public const int PendingLifetimeDays = 7;

    public Guid Id { get; init; } = Guid.NewGuid();
    public required string OwnerUsername { get; set; }
    public required string CsrPem { get; set; }
    public required string EncryptedPrivateKeyBase64 { get; set; }
    public string? SubjectJson { get; set; }
    public PortalCsrStatus Status { get; set; } = PortalCsrStatus.Pending;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// ExpiresAt is computed, not stored. Only a Pending request has one, seven days after
    /// CreatedAt, so a request created at 09:00 on day 1 expires at 09:00 on day 8, and any other
    /// status gives null.
    /// </summary>
    public DateTime? ExpiresAt => Status == PortalCsrStatus.Pending
        ? CreatedAt.AddDays(PendingLifetimeDays)
        : null;

    /// Clears the stored encrypted private key. Called after the key has been used.
    public void DiscardPrivateKey() => EncryptedPrivateKeyBase64 = string.Empty;
}
