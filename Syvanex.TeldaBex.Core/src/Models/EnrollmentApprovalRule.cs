/*
 * Holds one approval rule: optional filters on device FQDN, subject name, template, issuing CA,
 * protocol and source network, plus the action taken when all set filters match. Rules are ordered
 * by Priority, so when rules at 10 and 100 both match a request, the one at 10 decides and the one
 * at 100 is never reached. A rule that leaves every filter null and keeps the default 100 matches
 * any request that no lower-numbered rule has already claimed.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// An evaluation rule that decides what should happen when an enrollment request arrives:
/// approve, reject, or hold for human approval. Rules are evaluated in Priority order and
/// the first match wins, so operators get deterministic, auditable behaviour.
/// </summary>
public sealed class EnrollmentApprovalRule
{
    /// <summary>
    /// Generated per object and init-only; EnrollmentApprovalRuleRun.RuleId refers back to this
    /// value.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Display name shown in the admin portal.</summary>
    public required string Name { get; set; }

    /// <summary>Optional human-readable summary; shown as a subtitle in the list view.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>When false, the rule is loaded but skipped by the evaluator.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Lower numbers run first. The first rule whose conditions all match the request
    /// determines the action; subsequent rules are not evaluated.
    /// </summary>
    public int Priority { get; set; } = 100;

    /// <summary>What the evaluator does on a match: Approve, Reject, or RequireManual.</summary>
    public ApprovalRuleAction Action { get; set; }

    /// <summary>
    /// FQDN glob the request's <see cref="Device.Fqdn"/> must match. Supports
    /// case-insensitive globs with <c>*</c> and <c>?</c> wildcards (e.g. <c>dc*.fqdn.local</c>,
    /// <c>web-??.prod.*</c>). Null matches any device, including admin-driven requests
    /// that have no device attached. No regular-expression syntax — globs only, by design.
    /// </summary>
    public string? FqdnPattern { get; set; }

    /// <summary>
    /// Glob the request's subject Common Name must match. Supports the same wildcards as
    /// <see cref="FqdnPattern"/> (e.g. <c>*.api.local</c> matches certificates issued to
    /// any sub-domain of api.local). Null matches any subject.
    /// </summary>
    public string? SubjectPattern { get; set; }

    /// <summary>Restrict to this template; null applies to every template.</summary>
    public Guid? TemplateId { get; set; }
    /// <summary>
    /// TemplateId and IssuingCaId each pair with a navigation property; setting the identifier does
    /// not update the object beside it.
    /// </summary>
    public CertificateTemplate? Template { get; set; }

    /// <summary>Restrict to this signing CA; null applies to every CA.</summary>
    public Guid? IssuingCaId { get; set; }
    public CertificateAuthority? IssuingCa { get; set; }

    /// <summary>Restrict to a single enrollment protocol (SCEP/ACME/REST); null applies to every protocol.</summary>
    public EnrollmentProtocol? AllowedProtocol { get; set; }

    /// <summary>
    /// Optional IPv4 or IPv6 CIDR block (e.g. <c>192.168.1.0/24</c>, <c>10.0.0.0/8</c>,
    /// <c>fd00::/8</c>) the originating request's <see cref="EnrollmentRequest.RequestorIpAddress"/>
    /// must fall inside. Null skips this dimension. Workgroup hosts have a blank device FQDN during
    /// registration, so an FQDN-only rule effectively cannot distinguish them; a
    /// source-subnet dimension gives operators a safe way to bootstrap agents from
    /// the relevant network segment. Source IP is captured on <c>EnrollmentRequest</c>
    /// at issuance time before the device record exists, so the rule reads the same
    /// signal whether or not a device row is attached.
    /// </summary>
    public string? IpCidr { get; set; }

    /// <summary>
    /// Both timestamps are stamped at construction. Only UpdatedAt can change afterwards, so
    /// editing code must refresh it.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Audit rows for every evaluation that considered this rule; starts empty.
    /// </summary>
    public ICollection<EnrollmentApprovalRuleRun> Runs { get; init; } = [];
}
