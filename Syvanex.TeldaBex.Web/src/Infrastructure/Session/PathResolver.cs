namespace Syvanex.TeldaBex.Web.Infrastructure.Session;

/// <summary>
/// Console (web UI) paths under the request's PathBase.
/// </summary>
public static class PathResolver
{
    public static string WuiSubpath(PathString pathBase, string subpath) =>
        pathBase.Add(new PathString(subpath.StartsWith('/') ? subpath : "/" + subpath)).Value ?? "/";
}
