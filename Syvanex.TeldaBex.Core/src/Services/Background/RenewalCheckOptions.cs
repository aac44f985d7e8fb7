/*
 * Configures the renewal check job: its enabled flag, an interval defaulting to 3600 seconds, and
 * a 30-day threshold for certificates without their own.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class RenewalCheckOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:RenewalCheck";

    public bool Enabled { get; set; } = true;

    public int IntervalSeconds { get; set; } = 3600;

    /// <summary>
    /// Days-before-NotAfter used when a <see cref="Models.Certificate"/> has no
    /// <see cref="Models.Certificate.RenewalThresholdDays"/> set.
    /// </summary>
    public int FallbackRenewalThresholdDays { get; set; } = 30;
}
