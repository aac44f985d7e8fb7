/*
 * Settings for the revocation rule engine's periodic run: a section name, an on/off switch, and an
 * interval in seconds.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Low-frequency tick for the revocation rule engine.
/// Binds to <c>TeldaBex:Background:RuleEngine</c>.
/// </summary>
public sealed class RevocationRuleEngineOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// Configuration path these settings bind to.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:RuleEngine";

    public bool Enabled { get; set; } = true;

    /// <summary>Tick interval in seconds. Defaults to 15 minutes.</summary>
    public int IntervalSeconds { get; set; } = 900;
}
