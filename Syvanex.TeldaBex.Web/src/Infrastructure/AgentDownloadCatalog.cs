/*
 * Sorts packaged agent installer files. The platform comes from the file extension, and the
 * version from the first dotted number run in the name. Ordering uses that version first and then
 * the modification time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Pure file-level helpers for the packaged-agent download endpoint:
/// platform classification by extension and version parsing.</summary>
public static class AgentDownloadCatalog
{
    /// <summary>
    /// Matches three or four dot-separated numbers, which are later parsed with Version, so 1.10.0
    /// ranks above 1.9.2 and 1.2.3 ranks just below 1.2.3.0.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"\d+\.\d+\.\d+(\.\d+)?", RegexOptions.Compiled);

    /// <summary>Platform bucket for a packaged-agent file name, or null when the file is
    /// not one of the three agent installer kinds.</summary>
    public static string? ClassifyPlatform(string fileName)
    {
        // Lowercasing first makes the suffix checks case-insensitive, so Agent.MSI counts as
        // windows.
        var lower = fileName.ToLowerInvariant();
        if (lower.EndsWith(".msi")) return "windows";
        if (lower.EndsWith(".pkg")) return "macos";
        if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz")) return "linux";
        return null;
    }

    /// <summary>The first <c>N.N.N</c> / <c>N.N.N.N</c> version-like substring in a file
    /// name, or null when none is present.</summary>
    public static string? ParseVersion(string fileName)
    {
        // Only the first match counts: agent-2.1.0-build-1.4.0.msi yields 2.1.0.
        var m = VersionPattern.Match(fileName);
        return m.Success ? m.Value : null;
    }

    /// <summary>Orders candidate agent files newest-first by parsed version (an unparseable
    /// version counts as 0.0), then newest-first by <see cref="FileInfo.LastWriteTimeUtc"/>.</summary>
    public static IEnumerable<FileInfo> OrderNewestFirst(IEnumerable<FileInfo> files) =>
        files.OrderByDescending(f => Version.TryParse(ParseVersion(f.Name), out var v) ? v : new Version(0, 0))
             .ThenByDescending(f => f.LastWriteTimeUtc);
}
