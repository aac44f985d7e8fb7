/*
 * Enrollment enums: the protocol a request arrived by, the request lifecycle, how far the
 * requester's identity was verified, and what a matching approval rule does.
 */
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

public enum EnrollmentProtocol
{
    RestApi,
    Scep,
    Est,
    Acme,
    Manual,
    Agent,
    AgentMtls,
    PrivateCert
}

/// <summary>
/// Pending is the zero value, so a new request starts pending unless set otherwise.
/// </summary>
public enum EnrollmentRequestStatus
{
    Pending,
    Approved,
    Rejected,
    Cancelled
}

public enum IdentityAssurance
{
    /// <summary>The enrollment endpoint only trusts a claimed identity from the request body.</summary>
    Claimed,

    /// <summary>The enrollment endpoint verified the identity.</summary>
    Authenticated
}

/// <summary>
/// What a matching approval rule does about the request.
/// </summary>
public enum ApprovalRuleAction
{
    AutoApprove,
    AutoReject
}
