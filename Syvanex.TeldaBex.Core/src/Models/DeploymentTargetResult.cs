/*
 * Records what happened at one target during one run, including errors, notes, verification time
 * and retry count.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Per-target outcome within a deployment run.
/// </summary>
public sealed class DeploymentTargetResult
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DeploymentRunId { get; set; }
    public DeploymentRun? DeploymentRun { get; set; }
    /// <summary>
    /// The target is referenced by identifier only, while the run also has a navigation property.
    /// </summary>
    public Guid DeploymentTargetId { get; set; }
    public DeploymentTargetResultStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Notes { get; set; }
    public DateTime AttemptedAt { get; init; } = DateTime.UtcNow;
    public DateTime? VerifiedAt { get; set; }
    public int RetryCount { get; set; }
}
