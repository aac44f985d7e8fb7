/*
 * Filters and ranks PostgreSQL tool directories with a case-insensitive regex and an ordinal sort
 * in which runs of digits compare by number, enumerating the candidates once.
 */
using System.Text.RegularExpressions;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Chooses which located PostgreSQL client-tool directory to use.
///
/// Directories inside a pgAdmin installation are excluded: a pgAdmin-bundled pg_dump can stop at
/// "server version mismatch" when it meets a newer PostgreSQL server.
///
/// Among the remaining candidates the greatest path wins, comparing runs of digits by their number
/// and the rest ordinally, so the newest version directory is chosen.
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
        // Digit runs are zero-padded before the ordinal compare, so ...\PostgreSQL\16\bin beats
        // ...\PostgreSQL\9\bin.
        return candidates
            .Where(d => !PgAdminPathSegment.IsMatch(d))
            .OrderByDescending(d => Regex.Replace(d, @"\d+", m => m.Value.PadLeft(10, '0')), StringComparer.Ordinal)
            .FirstOrDefault();
    }
}
