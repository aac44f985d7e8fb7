/*
 * What one license sync with the license server came to.
 */
namespace Syvanex.TeldaBex.Web.Licensing;

public enum LicenseSyncOutcome
{
    /// <summary>No call was made (no license installed, or nothing to send).</summary>
    NotAttempted,
    /// <summary>The server answered with a valid token that was applied.</summary>
    Synced,
    /// <summary>The server answered but did not confirm the license; nothing was changed.</summary>
    Rejected,
    /// <summary>The server could not be reached or gave no usable answer.</summary>
    Unreachable,
    /// <summary>The server rejected the license and the installation now runs on a lower tier.</summary>
    Downgraded,
}
