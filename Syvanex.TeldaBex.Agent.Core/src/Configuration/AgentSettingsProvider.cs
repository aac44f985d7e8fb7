/*
 * Holds the agent's effective settings as one immutable snapshot that is replaced whole:
 * Initialise seeds it from local options at host start, and Apply builds a new one from each
 * heartbeat's payload. A reader that takes Current once works from a consistent set of values,
 * even if a heartbeat swaps the snapshot meanwhile. Apply raises intervals, thresholds and
 * timeouts to fixed minimums; for example, a heartbeat of 10 s becomes 30 s and a threshold of 0
 * days becomes 1. Templates, key sizes and flags pass through as sent, including null or 0.
 */
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.Configuration;

/// <summary>
/// Self-populating anchor: <para>
/// • At host start (<see cref="Initialise"/>) the provider is
/// filled with the local agent-*.cfg values, so code paths always
/// see a non-null snapshot.</para>
/// <para>• Each heartbeat replaces the snapshot with the server values via <see cref="Apply"/>.</para></summary>
public sealed class AgentSettingsProvider : IAgentSettingsProvider
{
    /// <summary>
    /// volatile makes a swap by the heartbeat thread visible to other threads at once. The initial
    /// empty instance holds zeros and nulls, so Current is not null even before Initialise runs.
    /// </summary>
    private volatile AgentSettingsSnapshot _current = new();

    /// <inheritdoc/>
    public AgentSettingsSnapshot Current => _current;

    /// <inheritdoc/>
    public void Initialise(AgentOptions localOptions)
    {
        // Local values are copied without the floors Apply uses, and the user templates, user key
        // size and flags stay at their defaults until a server payload arrives.
        _current = new AgentSettingsSnapshot
        {
            HeartbeatIntervalSeconds = localOptions.Heartbeat.IntervalSeconds,
            EnrollmentPollIntervalSeconds = localOptions.Enrollment.IntervalSeconds,
            RenewalCheckIntervalSeconds = localOptions.Renewal.IntervalSeconds,
            MachineRenewalThresholdDays = localOptions.Renewal.RenewalThresholdDays,
            UserRenewalThresholdDays = localOptions.Renewal.RenewalThresholdDays,
            RequestTimeoutSeconds = localOptions.Server.RequestTimeoutSeconds,
            RejectedRetrySeconds = localOptions.Enrollment.RejectedRetrySeconds,
            MachineSubjectTemplate = localOptions.Enrollment.SubjectTemplate,
            MachineSanTemplates = localOptions.Enrollment.SanTemplates,
            MachineKeySize = localOptions.Enrollment.KeySize,
            MachineTemplateId = null,
        };
    }

    /// <inheritdoc/>
    public void Apply(AgentSettingsPayload payload)
    {
        // Saturate at sane floors: rejects a server-side misconfiguration that would
        // otherwise hot-loop the agent. Heartbeat floor 30 s avoids an agent
        // hammering the server; renewal floor 60 s avoids needless store checks.
        _current = new AgentSettingsSnapshot
        {
            HeartbeatIntervalSeconds        = Math.Max(30,  payload.HeartbeatIntervalSeconds),
            EnrollmentPollIntervalSeconds   = Math.Max(30,  payload.EnrollmentPollIntervalSeconds),
            RenewalCheckIntervalSeconds     = Math.Max(60,  payload.RenewalCheckIntervalSeconds),
            MachineRenewalThresholdDays     = Math.Max(1,   payload.MachineRenewalThresholdDays),
            UserRenewalThresholdDays        = Math.Max(1,   payload.UserRenewalThresholdDays),
            RequestTimeoutSeconds           = Math.Max(5,   payload.RequestTimeoutSeconds),
            RejectedRetrySeconds            = Math.Max(60,  payload.RejectedRetrySeconds),

            MachineSubjectTemplate          = payload.MachineSubjectTemplate,
            MachineSanTemplates             = payload.MachineSanTemplates,
            MachineKeySize                  = payload.MachineKeySize,
            MachineTemplateId               = payload.MachineTemplateId,
            UserSubjectTemplate             = payload.UserSubjectTemplate,
            UserSanTemplates                = payload.UserSanTemplates,
            UserKeySize                     = payload.UserKeySize,
            UserTemplateId                  = payload.UserTemplateId,

            EnableWinRmHttps                = payload.EnableWinRmHttps,
            MachineTemplateAdLinked         = payload.MachineTemplateAdLinked,
            UserTemplateAdLinked            = payload.UserTemplateAdLinked,
            DeviceIdentityAssurance         = payload.DeviceIdentityAssurance,
            MacProfile                      = payload.MacProfile,
        };
    }
}
