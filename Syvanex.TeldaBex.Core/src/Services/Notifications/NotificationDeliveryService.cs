/*
 * Turns newly created notifications into per-recipient email and webhook delivery rows, then sends
 * whichever rows are due and saves each outcome. Every tick resolves fresh scoped services in
 * RunOnceAsync and reads mail, webhook and licence settings once. It then runs the enqueue pass
 * and the dispatch pass in that order with one shared now. The enqueue pass advances the in-memory
 * _lastScanFloor cursor, which persists across ticks for the life of the instance. The dispatch
 * pass counts attempts and moves each row to Sent, to Failed, or to a later NextAttemptAt using
 * the configured backoff.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Background;

namespace Syvanex.TeldaBex.Core.Services.Notifications;

/// <summary>
/// Hosted background service that closes the notification →
/// email + webhook delivery loop. On every tick:
///
///   1. Enqueue new deliveries for any recent <see
///      cref="Syvanex.TeldaBex.Core.Models.Notification"/> rows
///      according to the operator's enabled <see
///      cref="Syvanex.TeldaBex.Core.Models.AlertConfig"/> rows for the
///      notification's <see
///      cref="Syvanex.TeldaBex.Core.Models.NotificationEventType"/>.
///   2. Dispatch up to <see cref="NotificationDeliveryOptions.BatchSize"/>
///      due rows via the active <see cref="IEmailSender"/> (when SMTP is
///      configured) and the configured webhook endpoints.
///   3. Persist any failure with exponential-backoff scheduling and
///      cap retries at <see
///      cref="NotificationDeliveryOptions.MaxAttempts"/>; once
///      exhausted the row is marked Failed permanently.
///
/// Design notes:
///   - PeriodicBackgroundServiceBase owns the loop; the subclass only
///     implements <see cref="RunOnceAsync"/>.
///   - Each tick resolves its services from the scoped provider passed in,
///     so the scoped <see cref="INotificationDeliveryRepository"/> +
///     <see cref="IAlertConfigRepository"/> resolve correctly. Scoped
///     services are not safe to capture across ticks.
/// </summary>
public sealed class NotificationDeliveryService : PeriodicBackgroundServiceBase<NotificationDeliveryOptions>
{
    private readonly ILogger<NotificationDeliveryService> _logger;
    /// <summary>
    /// Read once from IOptions&lt;T&gt;.Value in the constructor, so batch sizes, attempt limits
    /// and backoff settings stay fixed for this instance.
    /// </summary>
    private readonly NotificationDeliveryOptions _options;

    /// <summary>
    /// Initial cursor used on the first tick after start. Only delivers
    /// notifications created in the last 24 hours so a freshly-installed
    /// instance with months of seeded history does not flood the operator's
    /// inbox.
    /// </summary>
    internal static readonly TimeSpan LookbackOnStart = TimeSpan.FromHours(24);

    /// <summary>
    /// Cursor for the enqueue scan: the <see cref="Notification.CreatedAt"/>
    /// watermark below which we assume every notification's deliveries have
    /// been queued. Updated at the end of every enqueue pass to "the most
    /// recent notification CreatedAt we observed". First tick after start
    /// uses <c>now - LookbackOnStart</c> so we don't replay history.
    /// </summary>
    private DateTime? _lastScanFloor;

    /// <summary>
    /// Once-per-process flag so the "SMTP not configured" warning
    /// doesn't spam the log on every tick. Email rows are not queued
    /// while no mail provider is configured. Logged once at Information
    /// so the operator gets a clear signal.
    /// </summary>
    private int _smtpDisabledWarned;

    /// <summary>
    /// Same logging-once pattern for the no-destinations case: any
    /// notification whose AlertConfig opts into Webhook is skipped at
    /// enqueue time when no enabled, URL-bearing destinations are
    /// present under Settings → Webhooks, rather than queueing rows
    /// that could never be delivered.
    /// </summary>
    private int _noWebhooksWarned;

    public NotificationDeliveryService(
        IServiceScopeFactory scopeFactory,
        IOptions<NotificationDeliveryOptions> options,
        ILogger<NotificationDeliveryService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Both passes get repositories from this scope and none are stored in fields. Only the scan
    /// cursor and the two warned-once flags survive between ticks.
    /// </summary>
    protected override async Task RunOnceAsync(IServiceProvider scopedServices, CancellationToken ct)
    {
        var clock = scopedServices.GetRequiredService<IClock>();
        var notifications = scopedServices.GetRequiredService<INotificationRepository>();
        var deliveries = scopedServices.GetRequiredService<INotificationDeliveryRepository>();
        var alertConfigs = scopedServices.GetRequiredService<IAlertConfigRepository>();
        var settingsRepo = scopedServices.GetRequiredService<ISystemSettingsRepository>();
        var senderFactory = scopedServices.GetRequiredService<IEmailSenderFactory>();
        var fieldEncryptor = scopedServices.GetRequiredService<IFieldEncryptor>();
        var webhookSender = scopedServices.GetRequiredService<IWebhookSender>();
        var license = scopedServices.GetRequiredService<ILicenseService>();

        // Captured once so that enqueue timestamps, due-row selection, attempt times and backoff
        // targets within one tick all use the same instant.
        var now = clock.UtcNow;

        // Settings are re-read every tick, so edits to mail or webhook configuration apply from
        // the next tick. Rows already queued keep the recipient or URL they were created with.
        var mail = await settingsRepo.GetMailSettingsAsync(ct);
        var webhooks = await settingsRepo.GetWebhookSettingsAsync(ct);
        // The licence's contact address receives email notifications too,
        // merged with whatever the operator configured in Settings → Mail.
        var licenseeEmail = license.GetConstraints().LicenseeEmail;

        // Create the sender once per tick rather than on every
        // iteration of the inner dispatch loop.
        var emailSender = senderFactory.Create(mail, out var emailUnavailableReason);

        // Sets the start-of-process cursor so the first scan covers only the last LookbackOnStart.
        // Later ticks keep whatever value the enqueue pass left.
        _lastScanFloor ??= now - LookbackOnStart;
        // Enqueue runs before dispatch, so rows created here carry NextAttemptAt equal to the same
        // now that the dispatch query receives.
        await RunEnqueuePassAsync(
            notifications,
            deliveries,
            alertConfigs,
            mail,
            webhooks,
            licenseeEmail,
            now,
            ct);
        await RunDispatchPassAsync(
            notifications,
            deliveries,
            emailSender,
            emailUnavailableReason,
            webhookSender,
            webhooks,
            fieldEncryptor,
            now,
            ct);
    }

    /// <summary>
    /// Enqueue side: walk recent Notifications since the cursor; for each
    /// one that doesn't already have deliveries (idempotency check),
    /// create the appropriate Pending NotificationDelivery rows.
    /// </summary>
    internal async Task RunEnqueuePassAsync(
        INotificationRepository notifications,
        INotificationDeliveryRepository deliveries,
        IAlertConfigRepository alertConfigs,
        MailSettings mail,
        WebhookSettings webhooks,
        string? licenseeEmail,
        DateTime now,
        CancellationToken ct)
    {
        // Applies the same default as RunOnceAsync, so this pass also works when the cursor has
        // not been set yet.
        var floor = _lastScanFloor ??= now - LookbackOnStart;

        IReadOnlyList<Notification> recent;
        // Returns at most EnqueueBatchSize notifications. The cursor then moves only as far as the
        // newest CreatedAt in that batch, not to now.
        recent = await notifications.GetCreatedSinceAsync(floor, _options.EnqueueBatchSize, ct);

        // With nothing new, the window from floor to now is treated as done. For example, a floor
        // of 09:00 with no rows at a 10:00 tick moves the cursor to 10:00.
        if (recent.Count == 0)
        {
            // Still bump the cursor to 'now' so we don't keep re-asking
            // for a window that's known-empty.
            _lastScanFloor = now;
            return;
        }

        // Starts at the old floor so the cursor can never move backwards. For example, with a
        // floor of 10:00 and rows created at 10:05 and 10:02, the cursor ends at 10:05.
        var maxSeen = floor;
        foreach (var n in recent)
        {
            ct.ThrowIfCancellationRequested();
            if (n.CreatedAt > maxSeen)
            {
                maxSeen = n.CreatedAt;
            }

            // Idempotency: if any deliveries already exist for this
            // notification, assume an enqueue pass has already handled
            // it (success or transient failure - we don't re-fan-out).
            // This means alert-config changes after the notification
            // was created take effect only via a fresh notification, not
            // by editing AlertConfig rows.
            if (await deliveries.HasDeliveriesForNotificationAsync(n.Id, ct))
            {
                // Skipping only avoids duplicate rows. The notification still counts toward
                // maxSeen above.
                continue;
            }

            // Can queue zero rows, for example when no config is enabled or no destination exists.
            // Such a notification has no deliveries, but it is not revisited once the cursor has
            // moved past its CreatedAt.
            await EnqueueDeliveriesForNotificationAsync(
                n, alertConfigs, deliveries, mail, webhooks, licenseeEmail, now, ct);
        }

        // Not assigned when an exception escapes the loop, so a failed pass leaves the earlier
        // floor in place for the next tick.
        _lastScanFloor = maxSeen;
    }

    /// <summary>
    /// Look up enabled AlertConfigs for the notification's event type
    /// and queue up one Pending delivery per matching channel + recipient
    /// tuple.
    /// </summary>
    private async Task EnqueueDeliveriesForNotificationAsync(
        Notification notification,
        IAlertConfigRepository alertConfigs,
        INotificationDeliveryRepository deliveries,
        MailSettings mail,
        WebhookSettings webhooks,
        string? licenseeEmail,
        DateTime now,
        CancellationToken ct)
    {
        IReadOnlyList<AlertConfig> configs;
        // Several enabled configs for one event type are combined. A channel is used if any of
        // them asks for it, and each target still gets only one row.
        configs = await alertConfigs.GetEnabledByEventTypeAsync(notification.EventType, ct);

        // Skip SendEmail / SendWebhook entirely when the destinations are
        // missing, rather than queueing rows that could never be delivered.
        var sendEmail = configs.Any(static c => c.SendEmail);
        // With no enabled configs, both flags are false and the notification gets no rows at all.
        var sendWebhook = configs.Any(static c => c.SendWebhook);

        if (sendEmail)
        {
            // Only the Disabled provider counts as unconfigured here. Whether any other provider
            // can actually send is decided later by the sender factory at dispatch time.
            var mailConfigured = mail.Provider != MailProvider.Disabled;
            // The destinations are the operator's Mail Settings → To addresses
            // plus the licence contact address.
            var recipients = ResolveEmailRecipients(mail, licenseeEmail);
            if (mailConfigured && recipients.Count > 0)
            {
                foreach (var to in recipients)
                {
                    // Each row is saved separately. If a later save throws, the earlier rows
                    // remain, and the existing-deliveries check then stops this notification from
                    // being fanned out again.
                    await deliveries.SaveAsync(
                        BuildDelivery(notification, NotificationChannel.Email, to, now),
                        ct);
                }
            }
            else if (mailConfigured)
            {
                // There is no delivery target at all. Log so an operator
                // notices, but do NOT enqueue: a Pending row with an empty
                // Recipient could never be delivered.
                _logger.LogWarning(
                    "Notification {NotificationId} ({EventType}) routes to Email but no recipients are configured under Settings → Mail, and the licence carries no contact address to fall back to.",
                    notification.Id,
                    notification.EventType);
            }
            else if (Interlocked.Exchange(ref _smtpDisabledWarned, 1) == 0)
            {
                // No mail provider configured: no rows are queued. Logged
                // once at Information.
                _logger.LogInformation(
                    "Notification {NotificationId} ({EventType}) routes to Email but no mail provider is configured under Settings → Mail. Email delivery is suppressed for this process; this warning is logged once.",
                    notification.Id,
                    notification.EventType);
            }
        }

        // Handled independently of email, so one notification can produce both email and webhook
        // rows.
        if (sendWebhook)
        {
            // A delivery only applies to an enabled destination that has a
            // URL; disabled or incomplete entries are ignored exactly as if
            // absent.
            var urls = webhooks.Destinations
                .Where(static w => w.Enabled && !string.IsNullOrWhiteSpace(w.Url))
                .ToList();
            // Unlike the email case, a missing target here is logged only once per process rather
            // than once per notification.
            if (urls.Count == 0)
            {
                // No destination to deliver to: skip queueing. Logged once
                // so a steady stream of qualifying notifications doesn't
                // flood the log. The notification row itself is still
                // created upstream — only the webhook delivery queueing is
                // suppressed.
                if (Interlocked.Exchange(ref _noWebhooksWarned, 1) == 0)
                {
                    _logger.LogInformation(
                        "Notification {NotificationId} ({EventType}) routes to Webhook but no enabled destinations are configured under Settings → Webhooks. Webhook delivery is suppressed for this process; this warning is logged once.",
                        notification.Id,
                        notification.EventType);
                }
            }
            else
            {
                // The destination URL becomes the row's Recipient. Dispatch later matches it back
                // to a destination to find the signing secret. Two destinations with the same URL
                // each get their own row.
                foreach (var w in urls)
                {
                    await deliveries.SaveAsync(
                        BuildDelivery(notification, NotificationChannel.Webhook, w.Url, now),
                        ct);
                }
            }
        }
    }

    /// <summary>
    /// Unique, trimmed, IN-ORDER destination set for the email channel:
    /// 1. Settings → Mail's "To addresses", in their configured order, and
    /// 2. then the licence contact address, appended after them.
    ///
    /// Dedup is case-insensitive — RFC 5321 local parts are case-sensitive
    /// in theory, but every mailbox in practice is not.
    /// </summary>
    internal static IReadOnlyList<string> ResolveEmailRecipients(
        MailSettings mail,
        string? licenseeEmail)
    {
        // The list keeps first-seen order, and the set does the case-insensitive membership test,
        // so the first spelling of an address is the one kept.
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in mail.ToAddresses)
        {
            // The null-conditional call lets null entries in ToAddresses pass through to the
            // whitespace check below and be skipped.
            var trimmed = raw?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }
            // HashSet.Add returns false for an address already seen under OrdinalIgnoreCase, so
            // later duplicates are dropped.
            if (seen.Add(trimmed))
            {
                ordered.Add(trimmed);
            }
        }

        // Licence contact last — enqueued even when the operator has
        // configured a non-empty To list that doesn't include it.
        var license = licenseeEmail?.Trim();
        // Skipped when it is blank or already among the To addresses. Otherwise it is appended
        // last, even when the To list is empty.
        if (!string.IsNullOrWhiteSpace(license) && seen.Add(license))
        {
            ordered.Add(license);
        }

        // May be empty when there are no usable To addresses and no licence address. The caller
        // then logs a warning and queues nothing.
        return ordered;
    }

    /// <summary>
    /// NextAttemptAt is set to now, so the row is due at once. MaxAttempts is copied onto the row,
    /// so changing the option affects only rows queued afterwards. Math.Max turns a setting of 0 or
    /// less into a single attempt.
    /// </summary>
    private NotificationDelivery BuildDelivery(
        Notification n,
        NotificationChannel channel,
        string recipient,
        DateTime now) => new()
        {
            NotificationId = n.Id,
            Channel = channel,
            Recipient = recipient,
            Status = NotificationDeliveryStatus.Pending,
            Attempts = 0,
            MaxAttempts = Math.Max(1, _options.MaxAttempts),
            NextAttemptAt = now,
            CreatedAt = now,
        };

    /// <summary>
    /// Dispatch side: pull due deliveries, attempt send on the right
    /// channel, persist outcome with backoff for retries.
    /// </summary>
    internal async Task RunDispatchPassAsync(
        INotificationRepository notifications,
        INotificationDeliveryRepository deliveries,
        IEmailSender? emailSender,
        string? emailUnavailableReason,
        IWebhookSender webhookSender,
        WebhookSettings webhooks,
        IFieldEncryptor fieldEncryptor,
        DateTime now,
        CancellationToken ct)
    {
        IReadOnlyList<NotificationDelivery> due;
        // Returns at most BatchSize rows. Rows beyond that wait for later ticks.
        due = await deliveries.GetDueAsync(now, _options.BatchSize, ct);

        // Nothing due means no notification lookups and no sender calls on this tick.
        if (due.Count == 0)
        {
            return;
        }

        // Rows are sent one after another, so a slow endpoint delays the rest of the batch.
        foreach (var delivery in due)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DispatchOneAsync(
                    delivery,
                    notifications,
                    deliveries,
                    emailSender,
                    emailUnavailableReason,
                    webhookSender,
                    webhooks,
                    fieldEncryptor,
                    now,
                    ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this tick's token is rethrown, so shutdown stops the batch.
                // An OperationCanceledException from any other source goes to the general handler
                // below like any other error.
                throw;
            }
            catch (Exception ex)
            {
                // Catch-all so one bad row can't poison the whole batch.
                // The row is left as it was and picked up again on a
                // later tick.
                _logger.LogError(ex, "Notification delivery {DeliveryId} threw unexpectedly during dispatch; will retry next tick.", delivery.Id);
            }
        }
    }

    private async Task DispatchOneAsync(
        NotificationDelivery delivery,
        INotificationRepository notifications,
        INotificationDeliveryRepository deliveries,
        IEmailSender? emailSender,
        string? emailUnavailableReason,
        IWebhookSender webhookSender,
        WebhookSettings webhooks,
        IFieldEncryptor fieldEncryptor,
        DateTime now,
        CancellationToken ct)
    {
        // Re-fetch the underlying notification each dispatch attempt so
        // the latest state of the source row drives the payload (and so
        // a deleted notification results in a Failed delivery).
        var notification = await notifications.GetByIdAsync(delivery.NotificationId, ct);
        // Ends the row without sending anything. Attempts is not incremented, and CompletedAt
        // marks it as finished.
        if (notification is null)
        {
            delivery.Status = NotificationDeliveryStatus.Failed;
            delivery.LastAttemptAt = now;
            delivery.CompletedAt = now;
            delivery.LastError = "underlying notification not found";
            await deliveries.UpdateAsync(delivery, ct);
            _logger.LogWarning(
                "Notification delivery {DeliveryId} references missing notification {NotificationId}; marked Failed.",
                delivery.Id,
                delivery.NotificationId);
            return;
        }

        NotificationSendResult result;
        try
        {
            switch (delivery.Channel)
            {
                case NotificationChannel.Email:
                    // A null sender means the factory reported mail as unavailable on this tick. The
                    // failure still goes through the normal attempt count and backoff below, so a
                    // later tick can succeed once mail is configured.
                    if (emailSender is null)
                    {
                        // Carry the sender factory's unavailability reason through.
                        result = NotificationSendResult.Failed(
                            emailUnavailableReason ?? "mail sending is not configured");
                    }
                    else
                    {
                        // Subject and both bodies are built from the freshly fetched notification, so
                        // they reflect its current Title, Message and Severity.
                        var subject = BuildEmailSubject(notification);
                        var textBody = BuildEmailTextBody(notification);
                        var htmlBody = BuildEmailHtmlBody(notification);
                        result = await emailSender.SendAsync(
                            delivery.Recipient,
                            subject,
                            textBody,
                            htmlBody,
                            ct);
                    }
                    break;

                case NotificationChannel.Webhook:
                    // The payload is serialized again on every attempt, so retries send the
                    // notification's current content.
                    var payloadJson = BuildWebhookPayloadJson(notification);
                    // Resolve the per-destination signing secret (decrypted)
                    // before sending.
                    var signingSecret = ResolveWebhookSecretFor(
                        delivery.Recipient,
                        webhooks,
                        fieldEncryptor);
                    // The event type name and the delivery id are passed along with the URL, the
                    // optional secret and the JSON body. What the sender does with them is up to the
                    // IWebhookSender implementation.
                    result = await webhookSender.SendAsync(
                        delivery.Recipient,
                        signingSecret,
                        payloadJson,
                        notification.EventType.ToString(),
                        delivery.Id,
                        ct);
                    break;

                default:
                    // Such a row is retried with backoff like any failure until MaxAttempts is used
                    // up.
                    result = NotificationSendResult.Failed($"unknown channel {delivery.Channel}");
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A send that throws counts as a failed attempt, so it gets backoff and the
            // MaxAttempts cap like any other failure.
            result = NotificationSendResult.Failed(ex.Message);
        }

        // Incremented for every outcome, so Attempts counts real send attempts, including the
        // successful one.
        delivery.Attempts++;
        delivery.LastAttemptAt = now;

        // Success clears any error left from an earlier retry, so a Sent row never shows a stale
        // LastError.
        if (result.Success)
        {
            delivery.Status = NotificationDeliveryStatus.Sent;
            delivery.LastError = null;
            delivery.CompletedAt = now;
        }
        else if (delivery.Attempts >= delivery.MaxAttempts)
        {
            // With MaxAttempts 3, the first and second failures are rescheduled and the third
            // marks the row Failed. A row created with MaxAttempts 1 fails on its first error.
            delivery.Status = NotificationDeliveryStatus.Failed;
            // Only the stored text is cut to 2000 characters. The log line below gets the full
            // message.
            delivery.LastError = Truncate(result.ErrorMessage, 2000);
            delivery.CompletedAt = now;
            _logger.LogWarning(
                "Notification delivery {DeliveryId} ({Channel} to {Recipient}) exhausted {MaxAttempts} attempts: {Error}",
                delivery.Id,
                delivery.Channel,
                delivery.Recipient,
                delivery.MaxAttempts,
                result.ErrorMessage);
        }
        else
        {
            // Retryable - bump NextAttemptAt using the backoff curve and
            // keep status Pending so the next dispatch pass picks it up.
            delivery.Status = NotificationDeliveryStatus.Pending;
            delivery.LastError = Truncate(result.ErrorMessage, 2000);
            // Uses the already incremented count, so the first failure waits
            // InitialBackoffSeconds, the second waits that times the multiplier, and so on.
            delivery.NextAttemptAt = now + ComputeBackoff(delivery.Attempts);
            _logger.LogInformation(
                "Notification delivery {DeliveryId} ({Channel}) attempt {Attempt}/{Max} failed: {Error}. Next attempt at {NextAttemptAt:o}.",
                delivery.Id,
                delivery.Channel,
                delivery.Attempts,
                delivery.MaxAttempts,
                result.ErrorMessage,
                delivery.NextAttemptAt);
        }

        // The only save on the send path, so status, counts, error and schedule are written
        // together in one update.
        await deliveries.UpdateAsync(delivery, ct);
    }

    /// <summary>
    /// Resolve the per-destination webhook signing secret for a
    /// given delivery target URL. Webhook destinations whose
    /// <see cref="WebhookDestination.Secret"/> is empty (no signing
    /// configured) map to <c>null</c> so the sender produces an
    /// unsigned POST to that destination.
    /// </summary>
    private static string? ResolveWebhookSecretFor(
        string url,
        WebhookSettings webhooks,
        IFieldEncryptor fieldEncryptor)
    {
        // URLs are compared exactly and case-sensitively. A row whose destination has since been
        // removed or had its URL edited finds no match here and is sent unsigned.
        var destination = webhooks.Destinations
            .FirstOrDefault(w => string.Equals(w.Url, url, StringComparison.Ordinal));
        // A missing destination and an empty secret both produce null, so the secret is only
        // unprotected when there is something to decrypt.
        if (string.IsNullOrEmpty(destination?.Secret))
        {
            return null;
        }

        // The stored secret is kept protected and only unprotected here, right before sending. An
        // exception from Unprotect is recorded by the caller as a failed attempt for the row.
        return fieldEncryptor.Unprotect(destination.Secret);
    }

    /// <summary>
    /// Exponential backoff capped at <see cref="NotificationDeliveryOptions.MaxBackoffSeconds"/>.
    /// 1st failure -&gt; InitialBackoffSeconds; each subsequent failure multiplies by
    /// BackoffMultiplier. Saturates at MaxBackoffSeconds so a long-running outage
    /// doesn't push retries to absurd distances.
    /// </summary>
    internal static TimeSpan ComputeBackoff(
        int attempt,
        int initialSeconds,
        int maxSeconds,
        double multiplier)
    {
        // Values that are out of range are clamped instead of rejected, so bad settings still give
        // a usable delay.
        if (attempt < 1) attempt = 1;
        if (initialSeconds < 1) initialSeconds = 1;
        // A maximum below the initial value is raised to match it, so every retry waits
        // initialSeconds.
        if (maxSeconds < initialSeconds) maxSeconds = initialSeconds;
        // A multiplier below 1 becomes 1, which gives a constant delay. A NaN multiplier passes
        // this check unchanged.
        if (multiplier < 1.0) multiplier = 1.0;

        // Saturate at maxSeconds; non-finite or sub-second results
        // fall back to maxSeconds as well.
        var raw = initialSeconds * Math.Pow(multiplier, attempt - 1);
        // For example, with initial 30, multiplier 2 and max 3600, attempts 1 to 3 give 30, 60 and
        // 120 seconds. Attempt 8 gives 3840, which is capped to 3600. An overflow to infinity is
        // also caught by this comparison.
        if (raw > maxSeconds) raw = maxSeconds;
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 1)
        {
            // This catches a NaN multiplier. For example, with attempt 2, Math.Pow(NaN, 1) is NaN,
            // so the delay becomes maxSeconds.
            raw = maxSeconds;
        }
        return TimeSpan.FromSeconds(raw);
    }

    /// <summary>
    /// Binds the static curve to this instance's options, and the dispatch path uses only this
    /// overload.
    /// </summary>
    private TimeSpan ComputeBackoff(int attempt) =>
        ComputeBackoff(
            attempt,
            _options.InitialBackoffSeconds,
            _options.MaxBackoffSeconds,
            _options.BackoffMultiplier);

    internal static string BuildEmailSubject(Notification n) =>
        $"[Syvanex TeldaBex][{n.Severity}] {n.Title}";

    /// <summary>
    /// HTML and plain-text body have to express the same content -
    /// some recipients (Outlook in preview, plain-text web clients,
    /// screen readers) won't render HTML. The pair is the standard
    /// multipart/alternative shape.
    /// </summary>
    internal static string BuildEmailTextBody(Notification n)
    {
        // The fields are padded to a common width so their values line up in plain-text readers.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Syvanex TeldaBex notification");
        sb.AppendLine();
        sb.AppendLine($"Event:    {n.EventType}");
        sb.AppendLine($"Severity: {n.Severity}");
        sb.AppendLine($"Title:    {n.Title}");
        // The "O" round-trip format writes the full timestamp, including any Kind marker on the
        // DateTime.
        sb.AppendLine($"Time:     {n.CreatedAt:O}");
        // Printed only when a resource id exists. A missing type then shows as "(unknown)".
        if (n.RelatedResourceId is not null)
        {
            sb.AppendLine($"Resource: {n.RelatedResourceType ?? "(unknown)"}/{n.RelatedResourceId}");
        }
        sb.AppendLine();
        sb.AppendLine(n.Message);
        return sb.ToString();
    }

    /// <summary>
    /// Free-text fields, meaning Title, Message and the resource type, go through Escape before
    /// they are placed in the markup.
    /// </summary>
    internal static string BuildEmailHtmlBody(Notification n) =>
        $@"<!DOCTYPE html>
<html><body style=""font-family:sans-serif;color:#222"">
  <h2 style=""margin-bottom:0"">{Escape(n.Title)}</h2>
  <p style=""color:#888;margin-top:4px"">Syvanex TeldaBex · {n.EventType} · {n.Severity}</p>
  <p>{Escape(n.Message)}</p>
  {(n.RelatedResourceId is null ? "" : $"<p><strong>Resource:</strong> {Escape(n.RelatedResourceType ?? "(unknown)")}/{n.RelatedResourceId}</p>")}
  <p style=""color:#888;font-size:smaller"">Generated {n.CreatedAt:O}</p>
</body></html>";

    /// <summary>
    /// Null becomes an empty string, so HtmlEncode always receives text and a missing field renders
    /// as nothing.
    /// </summary>
    private static string Escape(string? s) =>
        System.Net.WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// The anonymous type's member names are used as the JSON keys exactly as written. Enums are
    /// sent as their names via ToString, and createdAt uses System.Text.Json's default ISO 8601
    /// DateTime format.
    /// </summary>
    internal static string BuildWebhookPayloadJson(Notification n) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            id = n.Id,
            eventType = n.EventType.ToString(),
            severity = n.Severity.ToString(),
            title = n.Title,
            message = n.Message,
            relatedResourceId = n.RelatedResourceId,
            relatedResourceType = n.RelatedResourceType,
            createdAt = n.CreatedAt,
            meta = new
            {
                source = "Syvanex TeldaBex",
                schemaVersion = 1,
            },
        });

    /// <summary>
    /// Null and empty strings come back as they are. Longer text keeps its first maxLen UTF-16
    /// characters, so a 2500-character error is stored as its first 2000.
    /// </summary>
    private static string? Truncate(string? s, int maxLen) =>
        string.IsNullOrEmpty(s) ? s : (s.Length <= maxLen ? s : s[..maxLen]);
}
