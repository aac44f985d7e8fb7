/*
 * Storage for CA roster records. It covers the active CA, a per-role system default, the
 * agent-identity anchor, and the parent-child links that chain building walks. Defaults stay
 * consistent because a save or update carrying IsSystemDefault routes through
 * SetSystemDefaultAsync, which clears the flag on the role's other CAs in one transaction.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface ICaRepository
{
    /// <summary>The currently active CA. If multiple rosters flag IsActive (shouldn't happen
    /// per schema but defensive), returns the most recently issued.</summary>
    Task<CertificateAuthority?> GetActiveAsync(CancellationToken ct = default);

    /// <summary>
    /// Atomically make the given roster CA the system default for its role
    /// (cert-manager style): within a single transaction, clear IsSystemDefault on every
    /// CA of that role and set it on the target. Root and Intermediate defaults are
    /// tracked independently. Called automatically by <see cref="SaveAsync"/>/
    /// <see cref="UpdateAsync"/> when a CA is saved with IsSystemDefault == true.
    /// </summary>
    Task SetSystemDefaultAsync(Guid caId, CancellationToken ct = default);

    /// <summary>
    /// Returns every CA in the roster, whatever its role or active state.
    /// </summary>
    Task<IReadOnlyList<CertificateAuthority>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns only root CAs, the candidates for a parent when an intermediate is created.
    /// </summary>
    Task<IReadOnlyList<CertificateAuthority>> GetRootsAsync(CancellationToken ct = default);

    /// <summary>The fixed, operator-selected CA that should be the TrustedPublisher anchor for
    /// TeldaBex-issued agent identity certificates. Centralized AD/NPS discovery does not depend
    /// on guessing among multiple CAs with the same cryptographic key.</summary>
    Task<CertificateAuthority?> GetAgentIdentityCaAsync(CancellationToken ct = default);
    /// <summary>
    /// By default retired agent-identity CAs are left out, so pass includeRetired=true to see
    /// history. The single-result GetAgentIdentityCaAsync above returns only the one selected
    /// anchor.
    /// </summary>
    Task<IReadOnlyList<CertificateAuthority>> GetAgentIdentityCasAsync(bool includeRetired = false, CancellationToken ct = default);

    /// <summary>All CAs whose ParentCaId is the given id — used by the chain walker to find an issuing CA's parent.</summary>
    Task<IReadOnlyList<CertificateAuthority>> GetByParentAsync(Guid parentCaId, CancellationToken ct = default);

    Task<CertificateAuthority?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Inserts a new CA. A CA saved with IsSystemDefault true also displaces the previous default
    /// of its role.
    /// </summary>
    Task SaveAsync(CertificateAuthority ca, CancellationToken ct = default);
    Task UpdateAsync(CertificateAuthority ca, CancellationToken ct = default);

    /// <summary>
    /// Delete a fully-soft-deleted CA roster row.
    /// Child IssuedCertificate / CaCertificate rows keep their PKCS#12 blobs for private-key cleanup.
    /// </summary>
    Task DeleteAsync(CertificateAuthority ca, CancellationToken ct = default);
}
