/*
 * Represents one registered host and its agent. It holds identity fields such as FQDN, hardware
 * UUID and directory SID, the OS and version the agent reports, group and site placement, a
 * one-shot command slot, presence timestamps, decommission state and a cached count of active
 * certificates. Issued certificates and heartbeat history attach through the two collections.
 * LastHeartbeatAt and AgentVersion keep the latest values directly on the row, so lists can read
 * them without joining the heartbeat table.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A device (host machine) registered in the TeldaBex system.
/// </summary>
public sealed class Device
{
    /// <summary>
    /// Generated per object and init-only; stored rows supply their own value through the
    /// initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// The only required field. Platform, OsVersion and the other descriptive fields are nullable
    /// and may stay empty until the agent reports them.
    /// </summary>
    public required string Fqdn { get; set; }
    public string? Platform { get; set; }
    public string? OsVersion { get; set; }
    /// <summary>
    /// True when the OS family identifies as a server edition (Windows Server, RHEL/SUSE/Ubuntu
    /// Server, macOS Server). Operators can override the agent-supplied value when an OS family
    /// is misclassified — for example, when a build number is ambiguous between desktop and
    /// server SKUs. NULL when the agent did not report an OS version and no override has been
    /// applied yet.
    /// </summary>
    public bool? IsServerOs { get; set; }
    /// <summary>
    /// OS-supplied hardware UUID (e.g. SMBIOS system UUID on Linux, IOPlatformUUID on macOS,
    /// SMBIOS UUID on Windows). Null when the agent could not retrieve it. Lower-cased in
    /// storage; mirrored as the <c>oid=device_uuid</c> SAN attribute on issued certificates
    /// so device-bound vendor policy maps can match against it.
    /// </summary>
    public string? HardwareUuid { get; set; }
    /// <summary>
    /// Free-text domain name, separate from AdSecurityIdentifier, which holds the directory SID as
    /// a string.
    /// </summary>
    public string? Domain { get; set; }
    /// <summary>
    /// API key that registered this device. Null when the agent heartbeats outside an
    /// API enrolment context (e.g. admin-portal-driven device seeding). Used for audit
    /// attribution and bound-device authorisation.
    /// </summary>
    public Guid? RegisteredByApiKeyId { get; set; }
    /// <summary>
    /// Per-device identity-assurance level that drives per-template attribute interception.
    /// </summary>
    public IdentityAssurance IdentityAssurance { get; set; }
    public string? AdSecurityIdentifier { get; set; }
    /// <summary>
    /// Site membership is stored only as an identifier, with no navigation property, unlike GroupId
    /// and Group.
    /// </summary>
    public Guid? SiteId { get; set; }
    /// <summary>
    /// TeldaBex Agent build/version reported with the last heartbeat or registration. Null when
    /// the device has not yet heartbeated.
    /// </summary>
    public string? AgentVersion { get; set; }
    /// <summary>
    /// Source IP of the last inbound connection from this device. Refreshed on every heartbeat
    /// and registration. Null until first contact. Used by the admin portal for at-a-glance
    /// network-provenance triage and to drive subnet-mask-based auto-assignment.
    /// </summary>
    public string? LastIpAddress { get; set; }
    /// <summary>
    /// One-shot command instruction queued for the next heartbeat. Cleared after delivery so
    /// the agent does not re-trigger on every tick.
    /// </summary>
    public AgentCommand PendingCommand { get; set; }
    /// <summary>
    /// Paired with PendingCommand. That enum has no initializer, so a new device starts at its zero
    /// value with no timestamp here.
    /// </summary>
    public DateTime? PendingCommandAt { get; set; }
    /// <summary>
    /// Timestamp of the most recent heartbeat from this device's agent. Updated atomically
    /// at every heartbeat (<c>AgentService.HeartbeatAsync</c>); the Agents shell tree and
    /// the Agents list recompute the online / stale / offline indicator from this column
    /// against a 10-minute window. Null when the device has been registered but has not
    /// (yet) heartbeated since landing.
    /// </summary>
    public DateTime? LastHeartbeatAt { get; set; }
    /// <summary>
    /// Timestamp of the most recent successful enrolment (the moment a
    /// <see cref="IssuedCertificate"/> row was bound to this device by the REST enrolment
    /// pipeline). Null until the device has produced at least one issued certificate. Drives
    /// the Agents "Last enrolled" column and feeds bulk-action <c>has_recent_enrolment</c>
    /// filters.
    /// </summary>
    public DateTime? LastEnrollmentAt { get; set; }
    /// <summary>
    /// Operator-driven decommission flag. While set, the platform's revocation-on-request,
    /// time-bound, cert-count, and renewal-deadline rules ignore the device and its
    /// certificates; the only remaining signals are AD-disabled reconciliation and,
    /// when wired, AD-removal. Toggle from the Agents page; un-decommission is a single
    /// click and immediately reactivates the assurance policies.
    /// </summary>
    public bool IsDecommissioned { get; set; }
    /// <summary>
    /// Timestamp of the most recent decommission operation. Null while the device is active.
    /// </summary>
    public DateTime? DecommissionedAt { get; set; }
    /// <summary>
    /// Cached count of active issued certificates bound to this device. Recomputed on every
    /// certificate transition (issue, revoke, decommission, auto-disable) and on every heartbeat
    /// (belt-and-braces against drift); kept as a column for `WHERE` / `ORDER BY` predicates the
    /// device list does on every page load.
    /// </summary>
    public int ActiveCertificateCount { get; set; }
    /// <summary>
    /// Identifier of the <see cref="AgentGroup"/> the device currently belongs to. Null when
    /// the device is unassigned — its assurance policy is then resolved from the legacy
    /// <c>teldabex:settings:identity_assurance</c> settings KV until the device is placed in a
    /// group (or the admin assigns one).
    /// </summary>
    public Guid? GroupId { get; set; }
    /// <summary>
    /// Navigation property for the assigned group. Null when the device is unassigned. The
    /// stored <c>group_id</c> column is the real FK; this property is populated on demand by
    /// the join query rather than persisted independently.
    /// </summary>
    public AgentGroup? Group { get; set; }
    /// <summary>
    /// Records whether the current <see cref="GroupId"/> value came from the manual admin UI
    /// or the retroactive / live assignment rule engine. Manual assignments are sticky: neither
    /// the retroactive sweeper nor the live <c>GroupAssignmentRuleCondition</c> hook will
    /// overwrite a Manual assignment.
    /// </summary>
    public GroupAssignmentMode GroupAssignmentMode { get; set; }
    /// <summary>
    /// Defaults to Offline, so a fresh device shows offline until a status is written. Presence is
    /// also judged from LastHeartbeatAt against DeviceStatusRules.OnlineWindow: a beat at 12:00
    /// still counts as online at 12:09 and no longer at 12:11.
    /// </summary>
    public AgentStatus AgentStatus { get; set; } = AgentStatus.Offline;
    /// <summary>
    /// Init-only and stamped at construction, so it marks when the row was first built.
    /// </summary>
    public DateTime RegisteredAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// IsActive is a separate flag from IsDecommissioned; both are plain booleans, and nothing here
    /// keeps them consistent with each other.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Both collections start empty and are init-only, so they can be replaced only in an object
    /// initializer; after that they can only be filled.
    /// </summary>
    public ICollection<IssuedCertificate> Certificates { get; init; } = [];
    public ICollection<DeviceHeartbeat> Heartbeats { get; init; } = [];
}
