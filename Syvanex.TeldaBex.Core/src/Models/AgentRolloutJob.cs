/*
 * Stores one agent rollout job: its mode and status, who started it, and whether credentials came
 * from a stored record or were typed in. It also holds start and finish times, the install-token
 * prefix and the per-host child rows.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// An agent roll-out job — the server-side record of "I told the TeldaBex Agent installer to
/// go after these N hosts." One <see cref="AgentRolloutJobHost"/> child row is created per object.
/// <para>
/// A job is one point-in-time snapshot: scanning N AD objects (by OU) queues N hosts. If new
/// hosts join the OU later, the admin starts a new job rather than re-scanning.
/// </para>
/// </summary>
public sealed class AgentRolloutJob
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Scanning, hardening, or both. Chosen per job at start so one-time hardening of legacy
    /// boxes and ongoing zero-trust scans can share the same UI but emit independent job rows.
    /// </summary>
    public AgentRolloutJobMode Mode { get; set; }

    /// <summary>
    /// No initializer, so Status starts at the enum's zero value until the job code sets it; Mode
    /// above behaves the same way.
    /// </summary>
    public AgentRolloutJobStatus Status { get; set; }

    /// <summary>
    /// The admin identity that kicked the job off. Audit-trail anchor.
    /// </summary>
    public required string ActorIdentity { get; set; }

    /// <summary>
    /// Optional <c>DeploymentCredential</c> reference. The admin may reuse a stored domain-admin
    /// row or supply inline credentials. Null when inline (using <see cref="InlineCredential"/>).
    /// </summary>
    public Guid? CredentialId { get; set; }

    /// <summary>
    /// True when the admin supplied username/password directly for this job instead of referencing
    /// a stored credential record.
    /// </summary>
    public bool InlineCredential { get; set; }

    /// <summary>
    /// CreatedAt is stamped at construction; StartedAt and CompletedAt stay null until the job
    /// records those moments.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Operator-facing prefix for install tokens minted during this job. This is
    /// <b>not</b> itself reusable cryptographic material — each host still receives its own
    /// unique token. The prefix only names the rollout cohort for audit triage.
    /// </summary>
    public string? InstallTokenPrefix { get; set; }

    /// <summary>
    /// A stored count kept alongside Hosts. Nothing here ties it to the number of child rows, so
    /// code that adds hosts must keep both in step.
    /// </summary>
    public int TotalHosts { get; set; }

    public ICollection<AgentRolloutJobHost> Hosts { get; init; } = [];
}
