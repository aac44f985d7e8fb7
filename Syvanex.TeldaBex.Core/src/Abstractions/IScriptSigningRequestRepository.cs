/*
 * Stores script-signing requests. GetByEnrollmentRequestIdAsync finds the signing request linked
 * to a given enrollment request, or null, and GetByOwnerAsync lists them per owner.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IScriptSigningRequestRepository
{
    Task<ScriptSigningRequest?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<ScriptSigningRequest?> GetByEnrollmentRequestIdAsync(Guid enrollmentRequestId, CancellationToken ct = default);
    Task<IReadOnlyList<ScriptSigningRequest>> GetByOwnerAsync(string owner, CancellationToken ct = default);
    Task AddAsync(ScriptSigningRequest req, CancellationToken ct = default);
    Task UpdateAsync(ScriptSigningRequest req, CancellationToken ct = default);
}
