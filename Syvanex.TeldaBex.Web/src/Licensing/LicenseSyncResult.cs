/*
 * Carries a license sync outcome, optional error text and a cadence flag.
 */
namespace Syvanex.TeldaBex.Web.Licensing;

public sealed record LicenseSyncResult(LicenseSyncOutcome Outcome, string? Error, bool UseNormalCadence);
