/*
 * The user agent's effective settings; init-only, so a change means a new instance that the
 * provider swaps in whole.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

public sealed class UserAgentSettingsSnapshot
{
    public int HeartbeatIntervalSeconds { get; init; }
    public int EnrollmentPollIntervalSeconds { get; init; }
    public int RenewalCheckIntervalSeconds { get; init; }
    public int RejectedRetrySeconds { get; init; }

    public string? UserSubjectTemplate { get; init; }
    public List<string>? UserSanTemplates { get; init; }
    public int UserKeySize { get; init; }
    public int UserRenewalThresholdDays { get; init; }
    public Guid? UserTemplateId { get; init; }
    public bool UserTemplateAdLinked { get; init; }
}
