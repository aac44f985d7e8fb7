/*
 * Audit row for one pass of a revocation rule. It counts certificates evaluated, revoked and
 * suspended and alerts raised, and records success or the error text.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Audit record of a single execution of a revocation rule against the certificate inventory.
/// </summary>
public sealed class RevocationRuleRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid RevocationRuleId { get; set; }
    public RevocationRule? RevocationRule { get; set; }
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Null until the pass records completion, so a row without it marks a run in progress or one
    /// that never finished.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public int CertificatesEvaluated { get; set; }
    public int CertificatesRevoked { get; set; }
    /// <summary>
    /// Number of certificates the rule placed on hold (RFC 5280 §5.3.2 Suspend) rather than
    /// permanently revoking. Distinct from <see cref="CertificatesRevoked"/> so the per-run
    /// summary makes the operational split visible at a glance.
    /// </summary>
    public int CertificatesSuspended { get; set; }
    public int AlertsRaised { get; set; }
    /// <summary>
    /// Defaults to false, so a run reads as failed until it is explicitly marked successful.
    /// </summary>
    public bool Succeeded { get; set; }
    public string? ErrorMessage { get; set; }
}
