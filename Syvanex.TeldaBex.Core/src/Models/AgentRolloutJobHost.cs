/*
 * Records one host's part in an agent rollout job. It holds the host name, its status, preflight
 * and install results, the MSI exit code and whether the host enrolled. AgentRolloutJobId and the
 * optional Job navigation link it back to its job.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AgentRolloutJobHost
{
    public Guid AgentRolloutJobId { get; set; }
    public AgentRolloutJob? Job { get; set; }
    public required string Host { get; set; }
    public AgentRolloutHostStatus Status { get; set; }
    public string? PreflightStatus { get; set; }
    public string? InstalledVersion { get; set; }
    public string? OperatingSystem { get; set; }
    public string? Detail { get; set; }
    public string? Diagnosis { get; set; }
    public int? MsiExitCode { get; set; }
    public bool? Enrolled { get; set; }
    public DateTime? AttemptedAt { get; set; }
    public Guid Id { get; init; } = Guid.NewGuid();
}
