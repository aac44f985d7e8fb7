/*
 * Holds the single enrollment record the agent keeps, updated by making copies with
 * with-expressions because every property is init-only. Fields missing from the saved JSON load as
 * defaults: Lifecycle as the enum's zero value, TemplateId as Guid.Empty and all other fields as
 * null.
 */
namespace Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Persisted enrollment + renewal state, read and written by the agent's
/// enrollment worker. Backing store is swappable via
/// <see cref="IEnrollmentStateStore"/>.
/// </summary>
public sealed record EnrollmentState
{
    public EnrollmentLifecycle Lifecycle { get; init; }

    /// <summary>
    /// Server-assigned template id, captured when the agent first succeeded
    /// enrollment and carried through renewals.
    /// </summary>
    public Guid TemplateId { get; init; }

    /// <summary>
    /// The sign request id returned by the server. Null while the agent has
    /// never gotten a response.
    /// </summary>
    public Guid? RequestId { get; init; }

    public string? SerialNumber { get; init; }
    public string? Thumbprint { get; init; }
    public DateTime? NotBefore { get; init; }
    public DateTime? NotAfter { get; init; }

    /// <summary>
    /// Agent-side paths to the materialized cert bytes. Null while still pending.
    /// </summary>
    public string? KeyFilePath { get; init; }
    /// <summary>
    /// Only file paths are kept here; the certificate and chain content stays in those files and is
    /// not part of this record.
    /// </summary>
    public string? CertFilePath { get; init; }
    public string? ChainPemPath { get; init; }

    /// <summary>
    /// Nullable, so an unknown submission time is told apart from a real one, unlike TemplateId,
    /// whose default is Guid.Empty.
    /// </summary>
    public DateTime? SubmittedAt { get; init; }

    /// <summary>
    /// Set when <see cref="Lifecycle"/> is <c>Rejected</c>.
    /// </summary>
    public string? RejectReason { get; init; }

    /// <summary>
    /// UTC instant the cert was minted.
    /// </summary>
    public DateTime? IssuedAt { get; init; }

    /// <summary>
    /// UTC instant a renewal was first attempted for the current cert.
    /// </summary>
    public DateTime? RenewalAttemptedAt { get; init; }
}
