namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for <c>POST /api/v1/api-keys</c>.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="Description">Optional longer description.</param>
/// <param name="Scope">Scope of the key.</param>
/// <param name="ExpiresAt">Optional UTC expiry. Null = no expiry.</param>
internal sealed record CreateBffApiKeyRequest(string Name, string? Description, string? Scope, DateTime? ExpiresAt);
