/*
 * Pairs the created key's listing data with its raw key value.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record CreateApiKeyResponse(ApiKeyResponse Key, string RawKey);
