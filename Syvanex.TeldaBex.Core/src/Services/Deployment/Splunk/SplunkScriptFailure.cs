/*
 * Maps a script's exit status and error text to an InvalidOperationException. It chooses between
 * the fixed parser-error message and the raw status text.
 */
using System.Text.RegularExpressions;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Splunk;

/// <summary>
/// Turns a failed transport call into a user-friendly message.
/// A script parser error ("…: line N: …syntax error…", "ParserError") means our own
/// generated script didn't parse — NOT a fault in the user's Splunk config — so we
/// say exactly that (and that nothing was changed) instead of surfacing a cryptic
/// error the user can't act on.
/// Anything else becomes a plain failure carrying the exit status and error text.
/// </summary>
internal static partial class SplunkScriptFailure
{
    [GeneratedRegex(@"line \d+:.*syntax error|ParserError", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex SyntaxError();

    public static Exception Build(string label, int? exitStatus, string? error)
    {
        string raw = $"{label} exited {exitStatus}: {error}";

        // A null error is matched as empty and falls through to the raw form, for example "Script
        // exited 2: ".
        if (SyntaxError().IsMatch(error ?? ""))
            return new InvalidOperationException(
                "TeldaBex generated an invalid deployment script for this platform (a parser/syntax error, " +
                "not a problem with your Splunk configuration). Nothing was changed on the target. Please report " +
                "this to support with the deployment run's timestamp.");

        return new InvalidOperationException(raw);
    }
}
