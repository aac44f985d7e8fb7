/*
 * Two immutable positional records; only the create shape has CredentialType, and Description and
 * ConfigJson may be null.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record CreateCredentialRequest(
    string Name,
    string? Description,
    string CredentialType,
    string? ConfigJson);

internal sealed record UpdateCredentialRequest(
    string Name,
    string? Description,
    string? ConfigJson);
