/*
 * Settings for the CA certificate expiry warning job: whether it runs, a six-hour default
 * interval, and a fallback warning threshold of 365 days before expiry.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Options for the CA certificate expiry warning service.
/// </summary>
public sealed class CaExpiryWarningOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:CaExpiryWarning";

    public bool Enabled { get; set; } = true;

    public int IntervalSeconds { get; set; } = 21600; // every 6 hours

    /// <summary>
    /// Fallback days-before-expiry warning threshold. Defaults to 365.
    /// </summary>
    public int FallbackThresholdDays { get; set; } = 365;
}
