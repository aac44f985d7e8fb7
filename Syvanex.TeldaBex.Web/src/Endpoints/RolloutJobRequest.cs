/*
 * Request body for an agent rollout job, with identity replacement off by default.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Endpoints;

public sealed record RolloutJobRequest(
    AgentRolloutJobMode Mode,
    string[] Hosts,
    Guid? CredentialId,
    string? Username,
    string? Password,
    bool ReplaceIdentity = false);
