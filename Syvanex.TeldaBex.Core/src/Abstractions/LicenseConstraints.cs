/*
 * Holds a licence's tier, status and feature limits, plus a static Free preset used as the default
 * tier.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// When not supplied, the last three caps default to int.MaxValue, meaning no cap, and API access
/// is off.
/// </summary>
public sealed record LicenseConstraints(
    string Tier,
    LicenseStatus Status,
    int MaxDevices,
    bool ScepEnabled,
    bool EstEnabled,
    DateTime? ExpiresAt,
    int? GraceDaysRemaining,
    string? LicensedTo,
    string? LicenseeEmail,
    int MaxCertificates,
    int MaxDeploymentTargets,
    string? BoundSiteId = null,
    bool ApiEnabled = false,
    int MaxApprovalRules = int.MaxValue,
    int MaxRootCas = int.MaxValue,
    int MaxIntermediateCas = int.MaxValue)
{
    /// <summary>
    /// Only MaxDevices has a helper that reads int.MaxValue as unlimited.
    /// </summary>
    public bool HasUnlimitedDevices => MaxDevices == int.MaxValue;

    /// <summary>
    /// Allows 10 devices and certificates, 3 targets, 2 rules and one root and one intermediate CA,
    /// with SCEP, EST and API off and no expiry.
    /// </summary>
    public static readonly LicenseConstraints Free = new(
        Tier: "Free",
        Status: LicenseStatus.Free,
        MaxDevices: 10,
        ScepEnabled: false,
        EstEnabled: false,
        ExpiresAt: null,
        GraceDaysRemaining: null,
        LicensedTo: null,
        LicenseeEmail: null,
        MaxCertificates: 10,
        MaxDeploymentTargets: 3,
        BoundSiteId: null,
        ApiEnabled: false,
        MaxApprovalRules: 2,
        MaxRootCas: 1,
        MaxIntermediateCas: 1);
}
