/*
 * Audit record that gets a new Guid Id and a UTC Timestamp at construction. Every field except
 * Action is optional, and Success is three-valued: true, false or null.
 */
namespace Syvanex.TeldaBex.Core.Models;

public class AuditLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? User { get; set; }
    public string Action { get; set; } = "";
    public string? ResourceType { get; set; }
    public Guid? ResourceId { get; set; }
    public string? ResourceName { get; set; }
    public Guid? EventBatchId { get; set; }
    public Guid? GroupId { get; set; }
    public string? Group { get; set; }
    public bool? Success { get; set; }
    public string? Details { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
