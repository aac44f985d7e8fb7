namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>
/// Options for the background service that checks configuration profiles and reminds the operator
/// about missing ones.  Bound from <c>TeldaBex:MacProfile</c>.
/// </summary>
public sealed class MacProfileOptions
{
    /// <summary>The configuration section this binds to.</summary>
    public const string SectionName = "TeldaBex:MacProfile";

    /// <summary>Whether the service runs at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Seconds between convergence checks.</summary>
    public int IntervalSeconds { get; set; } = 60;

    /// <summary>Seconds after startup before the first scan.</summary>
    public int InitialDelaySeconds { get; set; } = 30;

    /// <summary>Hours before the operator is reminded about a profile that is still not installed.</summary>
    public int ReminderHours { get; set; } = 24;

    /// <summary>Maximum reminders per profile before the dialog stops reappearing.</summary>
    public int MaxReminders { get; set; } = 3;

    /// <summary>Maximum number of attempts to apply the Wi-Fi identity.</summary>
    public int WifiIdentityMaxAttempts { get; set; } = 3;

    /// <summary>Minutes to wait between Wi-Fi identity attempts.</summary>
    public int WifiIdentityRetryMinutes { get; set; } = 60;

    /// <summary>Where a delivered profile is staged.</summary>
    public string StagingDirectory { get; set; } = "/Library/Application Support/Syvanex/TeldaBex/Agent/profiles";

    /// <summary>Where the last prompt for each profile is recorded, so reminders survive a reboot.</summary>
    public string StateFilePath { get; set; } = "/Library/Application Support/Syvanex/TeldaBex/Agent/macprofile.json";
}
