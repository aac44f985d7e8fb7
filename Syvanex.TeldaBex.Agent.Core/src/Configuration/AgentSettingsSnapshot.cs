/*
 * Carries one complete set of effective settings; the properties are init-only, so a change means
 * building a new instance, which the settings provider swaps in whole.
 */
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.Configuration;

/// <summary>Immutable view of the agent's effective settings.</summary>
public sealed class AgentSettingsSnapshot
{
    public int HeartbeatIntervalSeconds { get; init; }
    public int EnrollmentPollIntervalSeconds { get; init; }
    public int RenewalCheckIntervalSeconds { get; init; }
    public int RequestTimeoutSeconds { get; init; }
    public int RejectedRetrySeconds { get; init; }

    public string? MachineSubjectTemplate { get; init; }
    /// <summary>
    /// Init-only fixes the reference, not the list: it can be the same instance as the options or
    /// payload list it came from.
    /// </summary>
    public List<string>? MachineSanTemplates { get; init; }
    /// <summary>
    /// Apply copies the server's key size with no floor, so a 0 is passed on as it is.
    /// </summary>
    public int MachineKeySize { get; init; }
    public int MachineRenewalThresholdDays { get; init; }
    public Guid? MachineTemplateId { get; init; }

    public string? UserSubjectTemplate { get; init; }
    public List<string>? UserSanTemplates { get; init; }
    public int UserKeySize { get; init; }
    public int UserRenewalThresholdDays { get; init; }
    public Guid? UserTemplateId { get; init; }

    public bool EnableWinRmHttps { get; init; }
    public bool MachineTemplateAdLinked { get; init; }
    public bool UserTemplateAdLinked { get; init; }
    public string? DeviceIdentityAssurance { get; init; }
    public MacProfileAnnouncement? MacProfile { get; init; }
}
