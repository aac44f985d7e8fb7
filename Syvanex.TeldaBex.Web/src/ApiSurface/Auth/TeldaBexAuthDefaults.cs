namespace Syvanex.TeldaBex.Web.ApiSurface.Auth;

/// <summary>
/// The console's cookie authentication scheme.
/// </summary>
public static class TeldaBexAuthDefaults
{
    public const string Scheme = "Cookies";
}
