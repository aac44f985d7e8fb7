/*
 * Holds the configuration for the periodic enrollment approval rule engine: a section path, an
 * on/off switch and a wake interval that sets how finely approval timeouts can fire.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Tunables for the background enrollment approval rule engine. Use
/// <see cref="SectionName"/> (<c>TeldaBex:Background:ApprovalRuleEngine</c>)
/// in host configuration to override at runtime.
///
/// The cadence here is the granularity at which approval timeouts can fire —
/// 60 s by default (matches the expiry monitor's tenor).
/// </summary>
public sealed class EnrollmentApprovalRuleEngineOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// Colon-separated key path under which host configuration overrides these settings.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:ApprovalRuleEngine";

    /// <summary>
    /// Kill-switch. <c>false</c> means the host registration guard in
    /// <c>AddTeldaBexCore</c> won't instantiate the rule engine worker —
    /// useful during incident response when an operator wants to freeze
    /// every pending request in place without touching it.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Wake interval, in seconds. Default 60s.
    /// </summary>
    public int IntervalSeconds { get; set; } = 60;
}
