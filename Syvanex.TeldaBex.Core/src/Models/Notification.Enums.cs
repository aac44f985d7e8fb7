/*
 * Notification enums: delivery channels, status per channel, the event types alerts are raised
 * for, and severity.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum NotificationChannel
{
    /// <summary>In-app, DB-backed notification.</summary>
    InApp,
    Email,
    Syslog,
    Webhook
}

/// <summary>
/// Pending is the zero value, so a new delivery counts as unsent until it is marked otherwise.
/// </summary>
public enum NotificationChannelStatus
{
    Pending,
    Sent,
    Failed,
    /// <summary>Thrown away without a send attempt.</summary>
    Discarded
}

/// <summary>
/// The trigger/event type a notification is raised for.
/// </summary>
public enum AlertEventType
{
    /// <summary>
    /// Event types are implicit ordinals, so adding one anywhere but the end renumbers every later
    /// type.
    /// </summary>
    CertExpiryWarning,
    CertRevoked,
    CertSuspended,
    DeploymentFailed,
    RenewalFailed,
    CaExpiryWarning,

    /// <summary>
    /// The agent's <see cref="Device.LastHeartbeat"/> is stale.
    /// </summary>
    AgentNotSeen,

    /// <summary>Enrollment stuck in Pending past the configured threshold
    /// without any approval rule matching it.</summary>
    PendingApprovalTimeout,

    /// <summary>A Revocation Rule ran for real (non-DryRun).</summary>
    RevocationRuleFired,

    /// <summary>
    /// A new enrollment request requires human approval — fires the moment
    /// the request is created.
    /// </summary>
    EnrollmentRequiresApproval,

    /// <summary>
    /// The active license is approaching the end of its valid window.
    /// </summary>
    LicenseExpiryWarning,

    /// <summary>
    /// One or more SCEP-provisioned objects could not be removed.
    /// </summary>
    ScepProvisionedObjectDeleteFailing,
}

/// <summary>
/// Severity rises with the value, from Info 0 to Critical 2, the opposite of SyslogSeverity, where
/// a lower value is more severe.
/// </summary>
public enum AlertSeverity
{
    Info,
    Warning,
    Critical
}
