/*
 * Holds one audit record. The event type and description are required, while the actor, IP,
 * affected resource and JSON details are optional, and OccurredAt is fixed in UTC when the entry
 * is created.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AuditLogEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;

    public required string EventType { get; set; }
    public string? ActorIdentity { get; set; }
    public string? ActorIpAddress { get; set; }
    public Guid? ResourceId { get; set; }
    public string? ResourceType { get; set; }
    public required string Description { get; set; }
    public string? DetailsJson { get; set; }
}
