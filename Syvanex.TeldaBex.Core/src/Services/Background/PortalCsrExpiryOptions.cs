/*
 * Binds the portal CSR expiry job's on/off switch and hourly default interval.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class PortalCsrExpiryOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:PortalCsrExpiry";

    public bool Enabled { get; set; } = true;

    public int IntervalSeconds { get; set; } = 3600;
}
