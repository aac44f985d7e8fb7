namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>Create/update payload for a webhook destination.</summary>
internal sealed record WebhookDestinationRequest(
    Guid? Id, string Name, string Url, string Secret, bool Enabled);
