/*
 * Builds LIKE patterns with backslash as the escape character; backslashes are doubled first so
 * later escapes stay single, e.g. "5%" becomes "%5\%%".
 */
using Microsoft.EntityFrameworkCore;

namespace Syvanex.TeldaBex.Data.Repositories;

/// <summary>
/// Escapes LIKE wildcard characters so user search input is treated as a literal string.
/// </summary>
internal static class LikePatternHelper
{
    public static string Escape(string value) =>
        value.Replace("\\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    public static string ContainsPattern(string value) => $"%{Escape(value)}%";
}
