/*
 * Tracks the delivery of one notification to one recipient over one channel, together with its
 * retry state. Attempts is counted against MaxAttempts, NextAttemptAt defaults to creation time so
 * the delivery is due at once, and LastError keeps the latest failure.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class NotificationDelivery
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid NotificationId { get; set; }
    public NotificationChannel Channel { get; set; }
    public required string Recipient { get; set; }
    public NotificationDeliveryStatus Status { get; set; }
    public int Attempts { get; set; }
    public int MaxAttempts { get; set; }
    public DateTime NextAttemptAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastAttemptAt { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}
