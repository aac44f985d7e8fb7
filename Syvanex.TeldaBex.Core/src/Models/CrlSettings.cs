namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Controls how the CRL Publisher background worker generates and caches CRLs.
/// Stored as JSON inside <c>SystemSettings.CrlSettingsJson</c>.
/// </summary>
public sealed class CrlSettings
{
    /// How many hours a full CRL is valid for. Default 24.
    public int FullCrlValidityHours { get; set; } = 24;

    /// How many hours a delta CRL is valid for. Default 1.
    public int DeltaCrlValidityHours { get; set; } = 1;

    /// Fraction of the validity window elapsed before preemptive regeneration. Default 0.5.
    public double RegenAfterFraction { get; set; } = 0.5;

    /// How often (in seconds) the CRL Publisher background worker checks for stale CRLs. Default 300.
    public int CheckIntervalSeconds { get; set; } = 300;
}
