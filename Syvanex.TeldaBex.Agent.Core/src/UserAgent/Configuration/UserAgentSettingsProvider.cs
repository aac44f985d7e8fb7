/*
 * User-side copy of AgentSettingsProvider: Initialise seeds the snapshot from the local options,
 * Apply replaces it with the user fields of each relayed heartbeat's payload, raising intervals
 * and thresholds to the same floors as the machine provider.
 */
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

public sealed class UserAgentSettingsProvider : IUserAgentSettingsProvider
{
    private volatile UserAgentSettingsSnapshot _current = new();

    public UserAgentSettingsSnapshot Current => _current;

    public void Initialise(UserAgentOptions localOptions)
    {
        // The template id stays null until the server assigns one.
        _current = new UserAgentSettingsSnapshot
        {
            HeartbeatIntervalSeconds = localOptions.Heartbeat.IntervalSeconds,
            EnrollmentPollIntervalSeconds = localOptions.Enrollment.IntervalSeconds,
            RenewalCheckIntervalSeconds = localOptions.Renewal.IntervalSeconds,
            RejectedRetrySeconds = localOptions.Enrollment.RejectedRetrySeconds,
            UserSubjectTemplate = localOptions.Enrollment.SubjectTemplate,
            UserSanTemplates = localOptions.Enrollment.SanTemplates,
            UserKeySize = localOptions.Enrollment.KeySize,
            UserRenewalThresholdDays = localOptions.Renewal.RenewalThresholdDays,
        };
    }

    public void Apply(AgentSettingsPayload payload)
    {
        _current = new UserAgentSettingsSnapshot
        {
            HeartbeatIntervalSeconds        = Math.Max(30,  payload.HeartbeatIntervalSeconds),
            EnrollmentPollIntervalSeconds   = Math.Max(30,  payload.EnrollmentPollIntervalSeconds),
            RenewalCheckIntervalSeconds     = Math.Max(60,  payload.RenewalCheckIntervalSeconds),
            UserRenewalThresholdDays        = Math.Max(1,   payload.UserRenewalThresholdDays),
            RejectedRetrySeconds            = Math.Max(60,  payload.RejectedRetrySeconds),

            UserSubjectTemplate             = payload.UserSubjectTemplate,
            UserSanTemplates                = payload.UserSanTemplates,
            UserKeySize                     = payload.UserKeySize,
            UserTemplateId                  = payload.UserTemplateId,
            UserTemplateAdLinked            = payload.UserTemplateAdLinked,
        };
    }
}
