/*
 * Lists installed configuration profiles by running the profiles tool and parsing its
 * per-attribute text lines. ReadAsync runs the command and throws if it does not succeed. Parse
 * groups the attribute lines by their level-and-index prefix and keeps the identifier and UUID of
 * each group. It returns only the groups that had both, in the order each group first appeared,
 * and ignores every other attribute.
 */
using System.Text.RegularExpressions;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>One configuration profile, as reported by <c>/usr/bin/profiles</c>.</summary>
public sealed record InstalledProfile(string Level, string Identifier, string Uuid);

/// <summary>Reads the installed configuration profiles.</summary>
public static partial class InstalledProfileReader
{
    /// <summary>
    /// Configuration profiles reported by <c>/usr/bin/profiles show -type configuration</c> —
    /// device-level (<c>_computerlevel</c>) and user-level alike.
    /// </summary>
    public static async Task<IReadOnlyList<InstalledProfile>> ReadAsync(
        IProcessRunner runner, CancellationToken ct = default)
    {
        var result = await runner.RunAsync("/usr/bin/profiles", ["show", "-type", "configuration"], ct: ct);

        if (!result.Success)
            throw new InvalidOperationException(
                $"'profiles show' failed (exit {result.ExitCode}): {result.StdErr.Trim()}");

        return Parse(result.StdOut);
    }

    /// <summary>Parses <c>profiles show</c> output.</summary>
    public static IReadOnlyList<InstalledProfile> Parse(string output)
    {
        // Keyed by "_computerlevel[9]" or "someuser[112]" — one entry per level and index.
        var blocks = new Dictionary<string, (string Level, string? Identifier, string? Uuid)>();
        // The order list keeps first-seen sequence, because Dictionary enumeration order is not
        // guaranteed.
        var order = new List<string>();

        foreach (var raw in output.Split('\n'))
        {
            // Splitting on '\n' alone leaves a trailing carriage return on CRLF output, so it is
            // removed before matching.
            var line = raw.TrimEnd('\r');
            var attribute = AttributeLine().Match(line);
            if (!attribute.Success) continue;

            // For example, "_computerlevel[9] attribute: profileUUID: ABC" gives the key
            // "_computerlevel[9]", the level "_computerlevel", the attribute "profileUUID" and the
            // value "ABC".
            var key = attribute.Groups[1].Value + "[" + attribute.Groups[2].Value + "]";
            if (!blocks.TryGetValue(key, out var current))
            {
                // Only the level is stored as the record's Level; the index serves only to keep
                // blocks apart.
                current = (attribute.Groups[1].Value, null, null);
                order.Add(key);
            }

            // If an attribute repeats within a block, the later value overwrites the earlier one.
            switch (attribute.Groups[3].Value)
            {
                case "profileIdentifier": current = current with { Identifier = attribute.Groups[4].Value.Trim() }; break;
                case "profileUUID":       current = current with { Uuid = attribute.Groups[4].Value.Trim() }; break;
            }

            // The tuple is a value copy, so it has to be stored back after every line or the
            // update is lost.
            blocks[key] = current;
        }

        // A block missing either value, including one whose value was empty, is dropped rather
        // than returned half-filled.
        return order.Select(k => blocks[k])
            .Where(b => !string.IsNullOrEmpty(b.Identifier) && !string.IsNullOrEmpty(b.Uuid))
            .Select(b => new InstalledProfile(b.Level, b.Identifier!, b.Uuid!))
            .ToList();
    }

    // "_computerlevel[9] attribute: profileUUID: 85569CC0-…"
    // "someuser[89] attribute: profileIdentifier: com.example.profile"
    [GeneratedRegex(@"^(\S+?)\[(\d+)\]\s+attribute:\s+(\w+):\s?(.*)$")]
    private static partial Regex AttributeLine();
}
