/*
 * Storage for deployment credentials. AddAsync registers a new one and DeleteAsync removes one.
 * SaveAsync takes no argument and commits edits made to loaded credentials.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IDeploymentCredentialRepository
{
    Task<DeploymentCredential?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentCredential>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(DeploymentCredential credential, CancellationToken ct = default);
    Task SaveAsync(CancellationToken ct = default);
    Task DeleteAsync(DeploymentCredential credential, CancellationToken ct = default);
}
