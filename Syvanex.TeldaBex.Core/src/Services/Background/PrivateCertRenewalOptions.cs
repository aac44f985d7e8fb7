/*
 * Configures the private-certificate renewal job: whether it runs and how often. It defaults to
 * enabled and every 3600 seconds, which the base loop clamps to at least one second.
 */
namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Tunables for the private/service-authentication certificate renewal loop
/// (<see cref="PrivateCertRenewalService"/>). The per-certificate renewal threshold lives on
/// <see cref="Models.CertificateTemplate.RenewalThresholdDays"/>.
/// </summary>
public sealed class PrivateCertRenewalOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:PrivateCertRenewal";

    public bool Enabled { get; set; } = true;

    public int IntervalSeconds { get; set; } = 3600;
}
