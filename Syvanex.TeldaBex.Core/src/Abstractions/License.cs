/*
 * Constants for feature names and the license status enum, whose zero value and default is Free.
 */
namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Well-known feature identifiers checked by feature gating. A feature not listed
/// here is just an opaque string the backend may have granted.
/// </summary>
public static class LicenseFeatures
{
    public const string Scep = "SCEP";
    public const string Est = "EST";
    public const string Api = "API";
}

public enum LicenseStatus
{
    Free,
    Valid,
    GracePeriod,
    Expired,
    Invalid,
    Revoked,
    Suspended,
    CallHomeOverdue,
    ActivationRequired,
    UnconfirmedActivation = ActivationRequired
}
