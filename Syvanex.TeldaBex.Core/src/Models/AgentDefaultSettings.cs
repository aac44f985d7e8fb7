/*
 * Holds default agent settings. These are poll, heartbeat, renewal, timeout and retry intervals in
 * seconds, plus subject and SAN templates, key sizes and template ids for both machine and user
 * certificates.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AgentDefaultSettings
{
    public int HeartbeatIntervalSeconds { get; set; }
    public int EnrollmentPollIntervalSeconds { get; set; }
    public int RenewalCheckIntervalSeconds { get; set; }
    public int RequestTimeoutSeconds { get; set; }
    public int RejectedRetrySeconds { get; set; }
    public string? MachineSubjectTemplate { get; set; }
    /// <summary>
    /// The SAN template lists are nullable and start as null, not as empty lists.
    /// </summary>
    public List<string>? MachineSanTemplates { get; set; }
    public int MachineKeySize { get; set; }
    public Guid MachineTemplateId { get; set; }
    public string? UserSubjectTemplate { get; set; }
    public List<string>? UserSanTemplates { get; set; }
    public int UserKeySize { get; set; }
    public Guid UserTemplateId { get; set; }
}
