/*
 * Decides whether an administrator must accept the Agreement again. It compares the version they
 * last accepted with Current, and any value that cannot be compared counts as needing acceptance.
 */
using System;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// The Agreement's current version, in one place.
///
/// Acceptance is recorded against the version because the Agreement can change — and when it is
/// changed, an administrator must be made to accept it again rather than carrying on under terms
/// they never saw.
/// </summary>
public static class EulaVersion
{
    /// <summary>The version the Agreement stands at now.</summary>
    public const string Current = "1.4";

    /// <summary>
    /// The earliest version that differs in substance from <see cref="Current"/>.
    /// </summary>
    public const string MateriallyDifferentSince = "1.4";

    /// <summary>True when the accepted version is unset, unreadable or older than <see cref="Current"/>.</summary>
    public static bool IsAcceptanceRequired(string? acceptedVersion)
    {
        if (string.IsNullOrWhiteSpace(acceptedVersion))
        {
            return true;
        }
        // Both strings are parsed as System.Version, so each part is compared as a number: "1.10"
        // is newer than "1.4", and "1.3.9" is older. An accepted value that will not parse, such
        // as "v1.4", also requires acceptance.
        return !System.Version.TryParse(acceptedVersion.Trim(), out var accepted)
            || !System.Version.TryParse(Current, out var current)
            || accepted < current;
    }
}
