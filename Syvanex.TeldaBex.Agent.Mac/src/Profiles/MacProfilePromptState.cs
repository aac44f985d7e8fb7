/*
 * Holds the persisted reminder record for one profile and the rule that reads it. ShouldPrompt
 * says yes when there is no record, or when the record belongs to a different UUID. Otherwise the
 * prompt count must stay below one plus maxReminders, and the reminder interval must have passed
 * since the last prompt.
 */
namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>
/// How many times the operator has been reminded about a given profile — persisted, so a reboot does
/// not reset it and the dialog cannot be made to nag forever.
/// </summary>
public sealed record MacProfilePromptState(
    string Identifier,
    string Uuid,
    DateTimeOffset? LastPromptedAt,
    int PromptCount);

/// <summary>Decides whether the operator should be reminded about an undetected profile.</summary>
public static class MacProfilePromptPolicy
{
    /// <summary>
    /// Should the undetected <paramref name="state"/>'s profile prompt? <paramref name="state"/> is
    /// <c>null</c> when the agent has never shown this profile before (first time).  State with a
    /// <i>different</i> UUID — the profile was replaced under the same identifier — is treated
    /// as that new profile's first time; it does not resume the old one's reminder count.
    /// </summary>
    public static bool ShouldPrompt(
        MacProfilePromptState? state, string wantedUuid,
        DateTimeOffset now, TimeSpan reminder, int maxReminders)
    {
        // The UUID comparison ignores case, so "abc-1" and "ABC-1" count as the same profile.
        if (state is null || !string.Equals(state.Uuid, wantedUuid, StringComparison.OrdinalIgnoreCase))
            return true;

        // The first prompt is free; only reminders count against the cap.
        if (state.PromptCount >= 1 + Math.Max(0, maxReminders)) return false;

        // With maxReminders 3, counts 0 to 3 may still prompt and count 4 stops, while a negative
        // maxReminders allows only the first prompt. With a 24-hour reminder, a last prompt 23
        // hours ago gives no and one 24 hours ago gives yes. A missing timestamp prompts at once.
        return state.LastPromptedAt is null || now - state.LastPromptedAt.Value >= reminder;
    }
}
