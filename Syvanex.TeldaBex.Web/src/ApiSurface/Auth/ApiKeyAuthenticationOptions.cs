using Microsoft.AspNetCore.Authentication;

namespace Syvanex.TeldaBex.Web.ApiSurface.Auth;

/// <summary>
/// Options for API key authentication used by the REST API management surface.
/// </summary>
public sealed class ApiKeyAuthenticationOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Gets or sets the HTTP header name used to transmit the API key.
    /// Defaults to "X-Api-Key".
    /// </summary>
    public string HeaderName { get; set; } = "X-Api-Key";

    /// <summary>
    /// Gets the authentication scheme name.
    /// </summary>
    public const string SchemeName = "ApiKey";
}
