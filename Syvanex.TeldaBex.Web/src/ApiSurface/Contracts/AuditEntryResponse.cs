/*
 * Returns one audit record; actor IP, resource id and JSON details may be null.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record AuditEntryResponse(
    Guid Id,
    string EventType,
    string ActorIdentity,
    string? ActorIpAddress,
    Guid? ResourceId,
    string ResourceType,
    string Description,
    string? DetailsJson,
    DateTime OccurredAt);
