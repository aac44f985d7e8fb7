/*
 * Audit row for one deployment attempt of either a public or an issued certificate, grouping
 * per-target results under one trigger and outcome.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// An audit record of a single certificate deployment execution.
/// </summary>
public sealed class DeploymentRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid? PublicCertificateId { get; set; }
    public PublicCertificate? PublicCertificate { get; set; }
    public Guid? IssuedCertificateId { get; set; }
    public IssuedCertificate? IssuedCertificate { get; set; }
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// Succeeded defaults to false and CompletedAt to null, so a run reads as unfinished and
    /// unsuccessful until both are set.
    /// </summary>
    public bool Succeeded { get; set; }
    public DeploymentTrigger Trigger { get; set; }
    public string? Notes { get; set; }
    public ICollection<DeploymentTargetResult> TargetResults { get; init; } = [];
    public required string CertificateThumbprint { get; set; }
}
