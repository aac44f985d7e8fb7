/*
 * Settings that control how often ACME polling ticks, how many pending orders each tick handles,
 * and how many days before expiry renewal becomes due.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Options for the background service that polls pending ACME orders and looks for
/// certificates due for renewal.
/// </summary>
public sealed class AcmePollingOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// The configuration path whose keys fill these properties; ':' separates the nested sections.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:AcmePolling";

    /// <summary>When <c>false</c> no ACME polling runs.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Seconds to wait between polling ticks. Defaults to 30 s.</summary>
    public int IntervalSeconds { get; set; } = 30;

    /// <summary>Upper bound on pending orders processed per tick. Defaults to 20.</summary>
    public int MaxOrdersPerTick { get; set; } = 20;

    /// <summary>
    /// Days before expiry at which auto-renewal is considered due when no per-certificate threshold
    /// override is configured. Defaults to 30 days.
    /// </summary>
    public int FallbackRenewalTriggerDays { get; set; } = 30;
}
