/*
 * Finds the user at the Mac's GUI console by asking stat who owns /dev/console, then converts that
 * name to a numeric uid with id -u. A name in NotAPerson, a failed command, non-numeric output or
 * a uid of zero or below all return null. Callers therefore get either a named user with a
 * positive uid or nothing.
 */
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>The console (GUI) user, or <c>null</c> at the login window / with nobody logged in.</summary>
/// <remarks>
/// Resolved by asking the OS who owns the console device — not by
/// enumerating sessions, which has no macOS equivalent of <c>quser</c>.
///
/// Over SSH/Screen Sharing <c>/dev/console</c> belongs to the <i>actually logged-in</i> person, not to
/// the admin who connected remotely.
/// </remarks>
public sealed record ConsoleUser(string Name, long Uid);

/// <summary>Finds who is at the console.</summary>
public static class ConsoleUserResolver
{
    // "_mbsetupuser" is the first-run Setup Assistant account, and "root" owns the console at the
    // login window — neither is a person holding a Wi-Fi credential.
    private static readonly HashSet<string> NotAPerson = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "root", "_mbsetupuser", "loginwindow"
    };

    /// <summary>The logged-in user at the console, or <c>null</c> if none.</summary>
    public static async Task<ConsoleUser?> ResolveAsync(IProcessRunner runner, CancellationToken ct = default)
    {
        // The %Su format prints the owner as a user name rather than a number.
        var owner = await runner.RunAsync("/usr/bin/stat", ["-f", "%Su", "/dev/console"], ct: ct);
        if (!owner.Success) return null;

        var name = owner.StdOut.Trim();
        // Matching ignores case, so "Root" is rejected the same way as "root".
        if (NotAPerson.Contains(name)) return null;

        var id = await runner.RunAsync("/usr/bin/id", ["-u", name], ct: ct);
        // The uid <= 0 test also rejects uid 0 under a name the set does not list.
        if (!id.Success || !long.TryParse(id.StdOut.Trim(), out var uid) || uid <= 0) return null;

        return new ConsoleUser(name, uid);
    }
}
