/*
 * Immutable carrier for the identity claims used during SSO sign-in.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

public sealed record OidcClaims(string Sub, string? Email, string? Name, IReadOnlyList<string> Groups);
