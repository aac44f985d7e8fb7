namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for <c>PUT /api/v1/integration-settings/webhooks</c>. Replaces
/// the destination list in one call — the UI sends its complete list each
/// save so per-row toggles can be batched into one round-trip.
/// </summary>
/// <param name="Destinations">Complete destination list (UI sends all rows on every save).</param>
internal sealed record UpdateWebhookSettingsRequest(List<WebhookDestinationRequest> Destinations);
