/*
 * Filters and ranks PostgreSQL tool directories with a case-insensitive regex and an ordinal sort,
 * enumerating the candidates once.
 */
using System.Text.RegularExpressions;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Chooses which located PostgreSQL client-tool directory to use.
///
/// Directories inside a pgAdmin installation are excluded: a pgAdmin-bundled pg_dump can stop at
/// "server version mismatch" when it meets a newer PostgreSQL server.
///
/// Among the remaining candidates the greatest path under byte-wise Ordinal comparison wins.
/// This is not a version-aware compare and must not be described as one.
/// </summary>
public static class PgToolPathSelector
{
    /// <summary>
    /// Matches a whole backslash-delimited segment such as \pgAdmin\, \pgAdmin 4\ or \pgadmin4\ in
    /// any case. A path written with forward slashes never matches.
    /// </summary>
    static readonly Regex PgAdminPathSegment = new(@"\\pgAdmin ?\d*\\", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the chosen directory, or null when no candidate qualifies.
    ///
    /// Null means "no qualifying candidate", NOT necessarily "no candidate at all" - a list that
    /// holds only pgAdmin directories also yields null.
    /// </summary>
    public static string? SelectPreferred(IEnumerable<string> candidates)
    {
        // Ordinal order compares character by character: ...\PostgreSQL\9\bin beats
        // ...\PostgreSQL\16\bin because '9' sorts after '1'.
        return candidates
            .Where(d => !PgAdminPathSegment.IsMatch(d))
            .OrderByDescending(d => d, StringComparer.Ordinal)
            .FirstOrDefault();
    }
}
