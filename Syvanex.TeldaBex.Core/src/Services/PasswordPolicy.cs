/*
 * Checks a password against the live SecuritySettings and reports every failed rule in one
 * sentence. Describe states the same rules ahead of time. Both build their text through
 * JoinWithAnd.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Password / passphrase length & complexity rules, evaluated against the live
/// <see cref="SecuritySettings"/> so an administrator can tighten or loosen them without a deploy.
///
/// <para>Every code path that mints or verifies a password/passphrase against the policy calls
/// <see cref="Validate"/> explicitly.</para>
/// </summary>
public static class PasswordPolicy
{
    /// <summary>
    /// Validates <paramref name="password"/> against the given policy settings. Returns <c>null</c> when
    /// the password passes; otherwise a single human-readable sentence (suitable for putting straight in
    /// <c>ModelState</c>) naming WHICH rule it failed. Null / empty input is always a failure — the
    /// caller decides whether null is permissible (e.g. a profile edit that leaves the password
    /// untouched) before invoking this.
    /// </summary>
    public static string? Validate(string? password, SecuritySettings settings)
    {
        if (string.IsNullOrWhiteSpace(password)) return "A password is required.";

        // A MinPasswordLength of zero or below is treated as 1. Length is counted in UTF-16 code
        // units, so some characters outside the Basic Multilingual Plane count as two.
        var minLen = settings.MinPasswordLength > 0 ? settings.MinPasswordLength : 1;
        var lengthFailure = password.Length < minLen
            ? $"be at least {minLen} characters (this one is {password.Length})"
            : null;

        // Build a concrete human list of the COMPOSITION rules in play — phrased as nouns ("an uppercase
        // letter") rather than verbs ("have an uppercase letter"), so the assembled sentence below reads
        // naturally whether the length clause is also failing or not.
        var compositionFailures = new List<string>();
        // These are Unicode character tests, so accented capitals count as uppercase. For the
        // symbol rule, any character that is neither a letter nor a digit counts, including a
        // space.
        if (settings.RequireUppercase && !password.Any(char.IsUpper))
            compositionFailures.Add("an uppercase letter");
        if (settings.RequireLowercase && !password.Any(char.IsLower))
            compositionFailures.Add("a lowercase letter");
        if (settings.RequireDigit && !password.Any(char.IsDigit))
            compositionFailures.Add("a digit");
        if (settings.RequireSymbol && !password.Any(c => !char.IsLetterOrDigit(c)))
            compositionFailures.Add("a symbol");

        if (lengthFailure is null && compositionFailures.Count == 0) return null;

        var parts = new List<string>();
        if (lengthFailure is not null) parts.Add(lengthFailure);
        if (compositionFailures.Count > 0) parts.Add("include " + JoinWithAnd(compositionFailures));
        // Example: minimum 12, with uppercase and symbol required, and the password "abc1". The
        // result is "Password must be at least 12 characters (this one is 4) and include an
        // uppercase letter and a symbol."
        return "Password must " + JoinWithAnd(parts) + ".";
    }

    /// <summary>
    /// Joins items as "a, b and c", with no comma before "and". One item is returned unchanged. An
    /// empty list gives an empty string.
    /// </summary>
    private static string JoinWithAnd(IReadOnlyList<string> parts) =>
        parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
        };

    /// <summary>
    /// A short human description of the CURRENT policy, so the rules are discoverable without
    /// trial-and-error against <see cref="Validate"/>. Always leads with the length floor (at least 1);
    /// each set composition rule appends a phrase.
    /// </summary>
    public static string Describe(SecuritySettings settings)
    {
        // Example: minimum 0, with digit and symbol required. The result is "at least 1
        // characters, a digit and a symbol".
        var parts = new List<string> { $"at least {Math.Max(1, settings.MinPasswordLength)} characters" };
        if (settings.RequireUppercase) parts.Add("an uppercase letter");
        if (settings.RequireLowercase) parts.Add("a lowercase letter");
        if (settings.RequireDigit)     parts.Add("a digit");
        if (settings.RequireSymbol)    parts.Add("a symbol");
        return JoinWithAnd(parts);
    }
}
