namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>Outcome of an agent MSI push to one host.</summary>
public sealed record AgentPushResult(
    bool Succeeded,
    int? MsiExitCode,
    string Detail,
    string? Diagnosis = null,
    string? InstalledVersion = null);
