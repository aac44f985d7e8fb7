/*
 * Enums for a device's directory lookup outcome, its directory object class, and whether its group
 * is auto-derived or admin-pinned.
 */
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Found is the zero value, so default(AdLookupResult) reads as a successful lookup; code that has
/// not run a lookup should set a value explicitly rather than rely on the default.
/// </summary>
public enum AdLookupResult
{
    /// <summary>Object found.</summary>
    Found,

    /// <summary>Object found but its AccountDisabled bit (UAC 0x0002) is set.
    /// A lookup result, NOT a persisted Device state.</summary>
    Disabled,

    /// <summary>Lookup completed normally, object not found.</summary>
    NotFound,

    /// <summary>Connect/auth/rootDSE/search failure — anything that isn't a clean
    /// logical result.</summary>
    Error,

    /// <summary>NetBIOS name given but the connecting account's own domain context
    /// didn't match it.</summary>
    WrongDomain,

    /// <summary>Found with the AccountDisabled bit clear (the same value as Found).</summary>
    Enabled = Found,
}

/// <summary>
/// UAC-derived AD object type, captured at the same point as AdLookupResult.
/// Defaults to Unknown on every legacy/error path.
/// </summary>
public enum AdDirectoryObjectClass
{
    /// <summary>
    /// Unknown is the zero value, which is why paths that never set the class land on it.
    /// </summary>
    Unknown,
    User,
    Computer,
    /// <summary>Found, but neither a user nor a computer (for example a group).</summary>
    Other
}

/// <summary>
/// How a device is (or would be) assigned to a DeviceGroup. Tracks both intent
/// and observation so a manually-assigned group is never silently reassigned,
/// and an auto-assigned group records its provenance.
/// </summary>
public enum GroupAssignmentMode
{
    /// <summary>No group assignment.</summary>
    None,
    /// <summary>Assigned by rule-based auto-grouping, re-derived on every registration.</summary>
    Auto,
    /// <summary>Assigned explicitly by an admin — auto-grouping never overrides it.</summary>
    Manual
}
