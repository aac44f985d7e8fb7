/*
 * Enums for deployment targets: the kind of target, what triggered a deployment, and the result
 * per target.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Target kinds are implicit ordinals, so adding a kind anywhere but the end renumbers every later
/// kind.
/// </summary>
public enum DeploymentTargetType
{
    Iis,
    WindowsCertStore,
    LinuxFile,
    SshCommand,
    PowerShell,
    Webhook,
    Adfs,
    AdfsWebProxy,
    RdWebAccess,
    RdGateway,
    RdConnectionBroker,
    Fortinet,
    KempLoadMaster,
    SyvanexAutologonManager,
    SqlServer,
    TeldaBexServer,
    IvantiConnectSecure,
    RdSessionHost,
    FortiGateFirewall,
    FortiAdc,
    SophosFirewall,
    SplunkServer,
    // Other names the web layer and data layer use for the kinds above.
    Kemp = KempLoadMaster,
    Splunk = SplunkServer,
    RdsBroker = RdConnectionBroker,
    SophosXg = SophosFirewall,
    LocalMachine = TeldaBexServer,
}

public enum DeploymentTrigger
{
    Manual,
    PostIssuance,
    PostRenewal
}

public enum DeploymentTargetResultStatus
{
    Success,
    Verified,
    DeploymentFailed,
    VerificationFailed,
    PendingVerification,
    Skipped,
    /// <summary>
    /// In-flight marker for a Deployment Target currently running through deployment.
    /// </summary>
    Deploying,
    // Other names callers use for the outcomes above.
    VerifyFailed = VerificationFailed,
    Failed = DeploymentFailed,
    AlreadyCorrect = Verified,
    AssertionFailed = VerificationFailed,
}
