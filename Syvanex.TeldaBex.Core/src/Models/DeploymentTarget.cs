/*
 * Describes one place a certificate is pushed to. It binds either a public or an issued
 * certificate to a target type, JSON settings, an optional shared credential, a last-known
 * deployment result and an optional weekly schedule. WithConfigJson copies every scalar and
 * reference field into a new object with only the JSON replaced. ScheduleSettings packs the five
 * schedule fields into one value for the scheduling helpers. Per-run outcomes accumulate in
 * TargetResults.
 */
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A named deployment destination for a certificate.
/// Either <see cref="PublicCertificateId"/> (ACME path) or <see cref="IssuedCertificateId"/>
/// (enrollment path) must be set, not both. <see cref="ConfigJson"/> holds target-type-specific
/// settings and may contain <c>{{ARG:...}}</c> sealed secrets; those secrets are redacted from
/// any representation that leaves the persistence boundary. The optional <see cref="CredentialId"/>
/// supplies a shared, reusable set of credentials that overrides or adds to fields in <see cref="ConfigJson"/>.
/// </summary>
public sealed class DeploymentTarget
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Both certificate links are nullable identifiers, each paired with a navigation property that
    /// does not follow changes to the identifier.
    /// </summary>
    public Guid? PublicCertificateId { get; set; }
    public PublicCertificate? PublicCertificate { get; set; }
    public Guid? IssuedCertificateId { get; set; }
    public IssuedCertificate? IssuedCertificate { get; set; }
    public required string Name { get; set; }
    public DeploymentTargetType Type { get; set; }
    /// <summary>
    /// Required at construction and replaceable in place; WithConfigJson is the route that leaves
    /// the original object untouched.
    /// </summary>
    public required string ConfigJson { get; set; }

    /// <summary>
    /// Returns a shallow clone with the given <see cref="ConfigJson"/>, preserving all other
    /// fields. Use this when replacing the JSON blob (e.g. after applying a snapshot).
    /// The shallow-clone rule means navigation properties (<see cref="PublicCertificate"/>,
    /// <see cref="IssuedCertificate"/>, <see cref="Credential"/>) are shared, not duplicated.
    /// </summary>
    public DeploymentTarget WithConfigJson(string configJson)
    {
        // Builds the copy with an object initializer that names each field, so a property added to
        // this class must also be added here, or the copy gets that property's default. Id is
        // copied, so the original and the copy share one identity value. TargetResults is not
        // listed, so the copy comes back with a new empty collection and carries no per-run
        // history.
        var n = new DeploymentTarget
        {
            Id = Id,
            PublicCertificateId = PublicCertificateId,
            PublicCertificate = PublicCertificate,
            IssuedCertificateId = IssuedCertificateId,
            IssuedCertificate = IssuedCertificate,
            Name = Name,
            Type = Type,
            ConfigJson = configJson,
            CredentialId = CredentialId,
            Credential = Credential,
            IsEnabled = IsEnabled,
            RemoveOldCertFromStore = RemoveOldCertFromStore,
            LastStatus = LastStatus,
            LastDeployedAt = LastDeployedAt,
            LastDeployedThumbprint = LastDeployedThumbprint,
            LastDiscoveryJson = LastDiscoveryJson,
            ScheduleEnabled = ScheduleEnabled,
            ScheduleDaysOfWeekMask = ScheduleDaysOfWeekMask,
            ScheduleTimeOfDayMinutes = ScheduleTimeOfDayMinutes,
            ScheduleTimeZoneId = ScheduleTimeZoneId,
            ScheduleCatchUpHours = ScheduleCatchUpHours,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
        };
        // Returns the new object; the original keeps its old ConfigJson because nothing above
        // writes to this instance.
        return n;
    }

    /// <summary>
    /// Optional reference to a central <see cref="DeploymentCredential"/> row. When set, the
    /// credential's config is merged over <see cref="ConfigJson"/> at deploy time via
    /// <see cref="DeploymentCredentialService.MergeConfigWithCredentialAsync"/>, so a shared
    /// credential (cloud API token, Windows certificate-store share username) can be rotated
    /// once and picked up by every bound target without re-typing it per target.
    /// Null when the target embeds its own self-contained credentials in <see cref="ConfigJson"/>.
    /// </summary>
    public Guid? CredentialId { get; set; }
    public DeploymentCredential? Credential { get; set; }

    /// <summary>
    /// Enabled by default; a target must be switched off explicitly.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// When true the deployment step removes the prior issuing cert from the same store location
    /// (Windows `certStoreLocation`) or file path (Linux/macOS/firewall) before installing the new
    /// one. Defaults off so first-time installs and rolling rollovers are unaffected; opt in per-target
    /// when the store would otherwise retain stale certs that confuse downstream identity mapping
    /// or grow unboundedly on long-lived AD Encryption scopes.
    /// </summary>
    public bool RemoveOldCertFromStore { get; set; }
    /// <summary>
    /// Starts at PendingVerification, so a target never deployed shows that status. LastDeployedAt
    /// and LastDeployedThumbprint stay null until a deployment records them.
    /// </summary>
    public DeploymentTargetResultStatus LastStatus { get; set; } = DeploymentTargetResultStatus.PendingVerification;
    public DateTime? LastDeployedAt { get; set; }
    public string? LastDeployedThumbprint { get; set; }
    /// <summary>
    /// Most recent store-state snapshot captured by <see cref="DeploymentDiscoveryService.DiscoverAndPersistAsync"/>.
    /// Opaque JSON blob the UI deserialises to render per-target discovery badges.
    /// Null while the target has never been discovered.
    /// </summary>
    public string? LastDiscoveryJson { get; set; }

    /// <summary>
    /// When true, <see cref="DeploymentTargetSchedulerService"/> deploys this target on its own calendar
    /// (<c>ScheduleDaysOfWeekMask</c> over cert validity) instead of relying solely on the renewal pipeline.
    /// Defaults to off so existing targets keep their <see cref="DeploymentTrigger.AutoRenewal"/> behaviour.
    /// </summary>
    public bool ScheduleEnabled { get; set; }

    /// <summary>
    /// Bitmask of scheduled deployment days; see <see cref="DeploymentScheduleConstants"/> and the
    /// nullable-mask convention in <see cref="DeploymentScheduleConstants.MapMaskForPersistence"/>.
    /// </summary>
    public int ScheduleDaysOfWeekMask { get; set; }

    /// <summary>
    /// Minutes after midnight in <see cref="ScheduleTimeZoneId"/> at which scheduled deployment runs.
    /// </summary>
    public int ScheduleTimeOfDayMinutes { get; set; }

    /// <summary>IANA or Windows time zone id (e.g. <c>UTC</c>, <c>Europe/London</c>).</summary>
    public string ScheduleTimeZoneId { get; set; } = "UTC";

    /// <summary>
    /// Catch-up window in hours, default 6, passed on through ScheduleSettings together with the
    /// other four schedule fields.
    /// </summary>
    public int ScheduleCatchUpHours { get; set; } = 6;
    /// <summary>
    /// Both timestamps are read at construction. WithConfigJson carries them over unchanged, so a
    /// copy made after an edit keeps the old UpdatedAt unless the caller sets it.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<DeploymentTargetResult> TargetResults { get; init; } = [];

    /// <summary>
    /// The tuple of schedule settings used by <see cref="DeploymentScheduleConstants.GetScheduleAttempts"/>
    /// to determine when a run should start.
    /// </summary>
    public DeploymentScheduleSettings ScheduleSettings()
    {
        // Builds a fresh value on every call from the current fields, in the positional order
        // enabled, mask, time-of-day minutes, time zone, catch-up hours. A later change to the
        // target does not alter a value already returned.
        return new(
            ScheduleEnabled,
            ScheduleDaysOfWeekMask,
            ScheduleTimeOfDayMinutes,
            ScheduleTimeZoneId,
            ScheduleCatchUpHours);
    }
}
