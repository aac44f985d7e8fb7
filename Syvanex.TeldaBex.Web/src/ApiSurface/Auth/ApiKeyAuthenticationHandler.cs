/*
 * Authenticates REST API callers by the raw key in the X-Api-Key header. The key is hashed the way
 * it was hashed when minted (lowercase hex SHA-256), looked up by that hash, and accepted only while
 * usable. The principal carries the key's name and id and one scope claim per policy the key's scope
 * grants: ReadOnly grants teldabex:read, Enroll grants teldabex:read and teldabex:enroll.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.ApiSurface.Auth;

/// <summary>
/// Authentication handler for the <see cref="ApiKeyAuthenticationOptions.SchemeName"/> scheme.
/// </summary>
public sealed class ApiKeyAuthenticationHandler : AuthenticationHandler<ApiKeyAuthenticationOptions>
{
    /// <summary>Claim type holding the policies the key's scope grants.</summary>
    public const string ScopeClaimType = "scope";

    /// <summary>Claim type holding the authenticated key's id.</summary>
    public const string ApiKeyIdClaimType = "api_key_id";

    public const string ReadPolicy = "teldabex:read";
    public const string EnrollPolicy = "teldabex:enroll";

    private readonly IApiKeyRepository _keys;

    public ApiKeyAuthenticationHandler(
        IOptionsMonitor<ApiKeyAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IApiKeyRepository keys)
        : base(options, logger, encoder)
    {
        _keys = keys;
    }

    /// <summary>
    /// Hash stored as <see cref="ApiKey.KeyHash"/> for a raw key: SHA-256 of its UTF-8 bytes, lowercase hex.
    /// </summary>
    public static string HashKey(string rawKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawKey))).ToLowerInvariant();

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // No header means this scheme has nothing to say, so other schemes may still authenticate.
        var raw = Request.Headers[Options.HeaderName].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(raw))
            return AuthenticateResult.NoResult();

        var key = await _keys.GetByHashAsync(HashKey(raw.Trim()), Context.RequestAborted);
        var now = DateTime.UtcNow;
        if (key is null || !key.IsUsable(now))
            return AuthenticateResult.Fail("Invalid API key");

        await _keys.TouchLastUsedAsync(key.Id, now, Context.RequestAborted);

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, $"apikey:{key.Name}"),
            new(ApiKeyIdClaimType, key.Id.ToString()),
            new(ScopeClaimType, ReadPolicy),
        };
        if (key.Scope >= ApiKeyScope.Enroll)
            claims.Add(new Claim(ScopeClaimType, EnrollPolicy));

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }
}
