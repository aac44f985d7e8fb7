namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for <c>POST /api/v1/integration-settings/webhooks/test</c>.
/// </summary>
/// <param name="DestinationId">Identifier of the destination to exercise.</param>
internal sealed record WebhookTestRequest(Guid DestinationId);
