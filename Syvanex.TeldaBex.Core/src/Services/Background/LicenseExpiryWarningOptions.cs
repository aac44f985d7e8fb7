/*
 * Holds settings for a periodic license-expiry warning job: an on/off switch, a run interval in
 * seconds, and a fallback day threshold used when no alert config applies.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class LicenseExpiryWarningOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:LicenseExpiryWarning";

    public bool Enabled { get; set; } = true;

    /// <summary>Default: run every 6 hours (warning thresholds are day-scale).</summary>
    public int IntervalSeconds { get; set; } = 21600;

    /// <summary>Used only if no enabled AlertConfig row exists for LicenseExpiring.</summary>
    public int FallbackThresholdDays { get; set; } = 30;
}
