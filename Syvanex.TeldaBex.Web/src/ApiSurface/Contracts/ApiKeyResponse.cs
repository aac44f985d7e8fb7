/*
 * Describes an access key for listing, showing only its prefix and never the full key.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record ApiKeyResponse(
    Guid Id,
    string Name,
    string KeyPrefix,
    string Scope,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? ExpiresAt,
    DateTime? LastUsedAt,
    string CreatedBy);
