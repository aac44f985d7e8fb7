using System;
using System.Collections.Generic;

namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// The claims carried by a signed authorization token, with the raw token kept alongside.
/// </summary>
public sealed record AuthorizationToken(
    string? ProductId,
    string? LicenseId,
    string SiteId,
    string? ActivationId,
    string? Status,
    string Tier,
    IReadOnlyDictionary<string, int> Entitlements,
    DateTimeOffset LicenseExpiresAt,
    DateTimeOffset IssuedAt,
    DateTimeOffset NotAfter,
    DateTimeOffset NextCheckAfter,
    int ToleranceDays,
    string Nonce,
    string RawJwt);
