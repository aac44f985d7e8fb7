/*
 * Binds the notification delivery job (section TeldaBex:Notifications:Delivery): its switch and
 * interval, how many notifications one enqueue pass reads, how many due rows one dispatch pass
 * sends, and the retry limit with its exponential backoff (30 s, doubling, capped at an hour).
 */
using Syvanex.TeldaBex.Core.Services.Background;

namespace Syvanex.TeldaBex.Core.Services.Notifications;

public sealed class NotificationDeliveryOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Notifications:Delivery";

    public bool Enabled { get; set; } = true;

    public int IntervalSeconds { get; set; } = 30;

    public int EnqueueBatchSize { get; set; } = 200;

    public int BatchSize { get; set; } = 50;

    public int MaxAttempts { get; set; } = 5;

    public int InitialBackoffSeconds { get; set; } = 30;

    public int MaxBackoffSeconds { get; set; } = 3600;

    public double BackoffMultiplier { get; set; } = 2.0;
}
