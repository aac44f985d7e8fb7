/*
 * Inputs for creating a key; Name is required, and Scope defaults to ReadOnly.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record CreateApiKeyRequest
{
    public required string Name { get; init; }
    public string Scope { get; init; } = "ReadOnly";
    public DateTime? ExpiresAt { get; init; }
}
