/*
 * Local settings of the per-user agent, bound from the TeldaBex section and grouped by worker. The
 * user agent never talks HTTP itself: Server names the relay pipe to the machine agent, the
 * per-call timeout and where the machine agent keeps its device id. Relative file paths are
 * placed under the user's roaming application data by UserAgentPaths. Every nested group is
 * created up front, so an absent section yields defaults rather than null.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

public sealed class UserAgentOptions
{
    public UserServerOptions Server { get; set; } = new();
    public UserHeartbeatOptions Heartbeat { get; set; } = new();
    public UserEnrollmentOptions Enrollment { get; set; } = new();
    public UserRenewalOptions Renewal { get; set; } = new();
    public UserDeploymentOptions Deployment { get; set; } = new();
}

public sealed class UserServerOptions
{
    public string BaseUrl { get; set; } = "https://localhost:5010/";
    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>Name of the machine agent's relay pipe.</summary>
    public string RelayPipeName { get; set; } = "TeldaBexUserAgentRelay";

    /// <summary>
    /// The machine agent's device.json; blank selects its default location under the common
    /// application data folder.
    /// </summary>
    public string? MachineDeviceIdPath { get; set; }
}

public sealed class UserHeartbeatOptions
{
    public int IntervalSeconds { get; set; } = 300;
    public int InitialDelaySeconds { get; set; } = 5;
}

public sealed class UserEnrollmentOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 300;
    public int InitialDelaySeconds { get; set; } = 5;
    public int RejectedRetrySeconds { get; set; } = 3600;
    public string SubjectTemplate { get; set; } = "CN={upn}";
    public List<string> SanTemplates { get; set; } = ["UPN:{upn}"];
    public int KeySize { get; set; } = 2048;
    public string KeyFilePath { get; set; } = "Syvanex/TeldaBex/UserAgent/user.key.dpapi";
    public string CertFilePath { get; set; } = "Syvanex/TeldaBex/UserAgent/user.cert.pem";
    public string StateFilePath { get; set; } = "Syvanex/TeldaBex/UserAgent/enrollment.json";
}

public sealed class UserRenewalOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 3600;
    public int InitialDelaySeconds { get; set; } = 10;
    public int RenewalThresholdDays { get; set; } = 30;
    public bool ArchiveOldFiles { get; set; } = true;
}

public sealed class UserDeploymentOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 300;
    public int InitialDelaySeconds { get; set; } = 15;
    public string StateFilePath { get; set; } = "Syvanex/TeldaBex/UserAgent/deployment.json";
}
