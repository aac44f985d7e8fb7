/*
 * Audit row linking one rule to one enrollment request, with the action recorded for that pairing,
 * optional notes and the time it was written.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Audit row recording which approval-rule evaluation produced what action against a request.
/// One row per (rule, request) pair the evaluator considered up to and including the deciding match;
/// rules that ran *before* the deciding match are recorded as <see cref="ApprovalRuleAction.Skip"/>
/// so an operator reading the chain can see why a particular lower-priority rule did *not*
/// decide the request.
/// </summary>
public sealed class EnrollmentApprovalRuleRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid RuleId { get; set; }
    public EnrollmentApprovalRule? Rule { get; set; }
    /// <summary>
    /// Only the request's identifier is kept, with no navigation property, whereas the rule side
    /// has both.
    /// </summary>
    public Guid EnrollmentRequestId { get; set; }
    public ApprovalRuleAction ActionTaken { get; set; }
    public string? Notes { get; set; }
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
