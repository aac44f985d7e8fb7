/*
 * Immutable records carrying nonce, account and order endpoint strings plus optional terms
 * metadata.
 */
namespace Syvanex.TeldaBex.Core.Services;

internal sealed record AcmeDirectory(string NewNonce, string NewAccount, string NewOrder, AcmeMeta Meta);

internal sealed record AcmeMeta(string? TermsOfService);
