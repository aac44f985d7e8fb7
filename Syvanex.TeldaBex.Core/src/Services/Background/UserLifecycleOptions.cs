/*
 * Settings for the user-lifecycle worker, bound under their section name: an on/off switch and the
 * tick interval in seconds, defaulting to 3600.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Options for the user-lifecycle background worker. Hourly by default.
/// </summary>
public sealed class UserLifecycleOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:UserLifecycle";

    public bool Enabled { get; set; } = true;

    /// <summary>Seconds between ticks. Default 3600 (1 hour).</summary>
    public int IntervalSeconds { get; set; } = 3600;
}
