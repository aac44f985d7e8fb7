/*
 * Defines the data saved by the deployment state store: one top-level record with status
 * timestamps and a list of installed certificate rows. Both types are records with init-only
 * properties, but Installed is a mutable List compared by reference, so two states holding equal
 * rows compare unequal unless they share the same list instance.
 */
using System.Collections.Generic;

namespace Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Minimum viable agent deployment state. Lives in the agent's ProgramData
/// (single file, JSON) and answers: "What certs do I own / have you applied
/// / when did you last reconcile?" The <see cref="Installed"/> list is an
/// INDEX into the machine cert store — no private keys, no chain bytes, no
/// full payload. The cert store is the source of truth for everything else.
///
/// On startup, the worker treats the cert store as authoritative and
/// repopulates <see cref="Installed"/> if the file is missing — the file
/// exists only to avoid re-discovery work and to drive reconciliation against
/// the server's <c>desired</c> block.
/// </summary>
public sealed record DeploymentState
{
    /// <summary>
    /// Thumbprints of certs we believe this agent has applied, ordered
    /// most-recent-first.
    /// </summary>
    public List<DeployedCertificate> Installed { get; init; } = [];

    /// <summary>UTC instant of the last successful reconciliation pass.</summary>
    public DateTime? LastReconciledAt { get; init; }

    /// <summary>UTC instant the last error occurred, null if none/recovered.</summary>
    public DateTime? LastErrorAt { get; init; }

    /// <summary>
    /// Nothing in these types keeps this message in step with LastErrorAt; callers set or clear
    /// each one on its own.
    /// </summary>
    public string? LastErrorMessage { get; init; }

    /// <summary>
    /// Thumbprint of the server-issued TLS cert currently bound on the
    /// WinRM HTTPS listener.
    /// </summary>
    public string? WinRmHttpsThumbprint { get; init; }
}

/// <summary>
/// One row in <see cref="DeploymentState.Installed"/>: the SHA-1 thumbprint
/// the server's <c>desired</c> block named, plus when we observed it in the
/// machine store and which store we looked in. Used to spot drift and to
/// avoid re-running install PowerShell when the cert is already where it
/// should be.
/// </summary>
public sealed record DeployedCertificate
{
    public string Thumbprint { get; init; } = string.Empty;

    /// <summary>
    /// Rows deserialized without a source field read as Active, the same as rows built in code
    /// without one.
    /// </summary>
    public string Source { get; init; } = "Active";

    /// <summary>
    /// Not nullable, so a row missing this field loads as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime InstalledAt { get; init; }

    /// <summary>Mirror of the cert's NotAfter captured at install time, for cheap drift checks.</summary>
    public DateTime? NotAfter { get; init; }
}
