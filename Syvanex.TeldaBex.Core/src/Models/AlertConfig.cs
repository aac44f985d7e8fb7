/*
 * Holds the alert rule for one event type: whether it is enabled, its severity, and which channels
 * it uses. Email is on by default and webhook is off, so both flags can be set at once.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AlertConfig
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public AlertEventType EventType { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// Days-before-expiry threshold (only used for ExpiryApproaching).
    public int ThresholdValue { get; set; }
    public bool SendEmail { get; set; } = true;
    public bool SendWebhook { get; set; }
    public AlertSeverity Severity { get; set; } = AlertSeverity.Warning;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
