/*
 * Holds a portal notification raised for an alert event, with a title, message, severity and an
 * optional link to the resource it concerns. IsRead and ReadAt show whether an admin has seen it.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class Notification
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public AlertEventType EventType { get; set; }
    public AlertSeverity Severity { get; set; }
    public required string Title { get; set; }
    public required string Message { get; set; }
    public Guid? RelatedResourceId { get; set; }
    public string? RelatedResourceType { get; set; }

    /// Whether an admin has marked this notification as read in the portal.
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
