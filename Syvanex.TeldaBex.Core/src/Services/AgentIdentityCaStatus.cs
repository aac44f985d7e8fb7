namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Snapshot of the persisted agent-identity CA generations, used by the agent
/// UI to show which generation (and which thumbprints) are active and to drive
/// the Rotate / Finalize / Cancel actions. Produced by
/// <c>DeviceRegistrationService.GetAgentIdentityCaStatus</c>.
/// </summary>
public sealed record AgentIdentityCaStatus(
    IReadOnlyList<AgentIdentityCaGeneration> Generations,
    bool RolloverInProgress);

/// <summary>
/// One retained agent-identity CA generation (TeldaBex root CA). Mirrors the
/// metadata row persisted in agent-ident-ca.json — the private key never
/// leaves the store.
/// </summary>
/// <param name="ScepRaNotAfter">
/// Embedded SCEP RA cert <c>NotAfter</c> for this generation's RA cert blob.
/// Null when this CA predates the RA-expiry fix and has not yet been minted
/// with an RA.
/// </param>
public sealed record AgentIdentityCaGeneration(
    Guid Id,
    string Name,
    string Thumbprint,
    DateTime NotBefore,
    DateTime NotAfter,
    bool IsIssuing,
    bool IsRetired,
    DateTime? ScepRaNotAfter);
