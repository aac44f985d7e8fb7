/*
 * Reads a SID and an account name from an authenticated ClaimsPrincipal for machine and user
 * callers, which differ only in the record type they return. The shared reader accepts the
 * principal only when all of these hold: its identity is authenticated with Kerberos, the primary
 * SID claim parses, the SID is not LocalSystem, its canonical form is at most MaxSidLength
 * characters, and a name is present. Any failure returns false with empty outputs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using System.Security.Principal;

namespace Syvanex.TeldaBex.Core.Services.Ad;

/// <summary>The moderately-checked SID and sAMAccountName read from an authenticated principal.</summary>
public readonly record struct MachinePrincipal(string Sid, string AccountName);

/// <summary>
/// Reads a machine's SID and account name from an authenticated principal.
/// </summary>
public static class AuthenticatedMachinePrincipal
{
    /// <summary>
    /// This limit applies to the canonical string form of the SID, checked after parsing.
    /// </summary>
    public const int MaxSidLength = 64;

    /// <summary>
    /// Reads the SID and sAMAccountName from a Kerberos-authenticated principal; see
    /// <see cref="AuthenticatedPrincipalReader.TryRead"/> for what gets rejected.
    /// </summary>
    public static bool TryRead(ClaimsPrincipal? principal, [NotNullWhen(true)] out MachinePrincipal machine)
    {
        // The output is reset first, so a false return always leaves the default struct.
        machine = default;

        if (!AuthenticatedPrincipalReader.TryRead(principal, out string sidValue, out string accountName))
        {
            return false;
        }

        machine = new(sidValue, accountName);

        return true;
    }
}

/// <summary>The moderately-checked SID and account name read from an authenticated principal.</summary>
public readonly record struct UserPrincipalIdentity(string Sid, string AccountName);

/// <summary>
/// Reads an authenticated user's SID and account name.
/// </summary>
public static class AuthenticatedUserPrincipal
{
    public static bool TryRead(
        ClaimsPrincipal? principal, [NotNullWhen(true)] out UserPrincipalIdentity user)
    {
        user = default;

        if (!AuthenticatedPrincipalReader.TryRead(
            principal, out string sidValue, out string accountName))
        {
            return false;
        }

        user = new(sidValue, accountName);

        return true;
    }
}

/// <summary>
/// Reads a SID + canonical account name out of an authenticated <see cref="ClaimsPrincipal"/>.
/// </summary>
/// <remarks>
/// Accepts only a principal authenticated with Kerberos.
/// </remarks>
internal static class AuthenticatedPrincipalReader
{
    internal static bool TryRead(
        ClaimsPrincipal? principal, out string sidResult, out string accountName)
    {
        sidResult = string.Empty;
        accountName = string.Empty;

        if (principal?.Identity is not ClaimsIdentity identity
            || !identity.IsAuthenticated)
        {
            return false;
        }

        // The comparison ignores case; any other authentication type, including a null one,
        // returns false.
        if (!string.Equals(identity.AuthenticationType, "Kerberos", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string? sid = identity
            .FindFirst("http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid")
            ?.Value;

        if (string.IsNullOrWhiteSpace(sid))
        {
            return false;
        }

        SecurityIdentifier parsed;

        try
        {
            // Only ArgumentException from the parse is caught; the parsed SID's canonical Value,
            // not the raw claim text, is what gets returned.
            parsed = new SecurityIdentifier(sid);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // The LocalSystem SID is rejected.
        if (parsed.IsWellKnown(WellKnownSidType.LocalSystemSid))
        {
            return false;
        }

        string canonicalSid = parsed.Value;

        // The length is measured on the canonical string, so that equivalent spellings of one SID
        // get the same verdict.
        if (canonicalSid.Length > AuthenticatedMachinePrincipal.MaxSidLength)
        {
            return false;
        }

        // The standard name claim is preferred, with a fall back to Identity.Name; if both are
        // blank, the method returns false.
        string? name = identity
            .FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
            ?.Value
            ?? identity.Name;

        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // The outputs are assigned only after every check has passed.
        sidResult = canonicalSid;
        accountName = name;

        return true;
    }
}
