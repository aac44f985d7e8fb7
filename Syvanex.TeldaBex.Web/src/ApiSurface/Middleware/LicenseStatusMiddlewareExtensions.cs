/*
 * Registers the licence status middleware in the request pipeline through a single extension
 * method on the application builder.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Middleware;

/// <summary>
/// Adds <see cref="LicenseStatusMiddleware"/> to the request pipeline.
/// </summary>
public static class LicenseStatusMiddlewareExtensions
{
    public static IApplicationBuilder UseLicenseStatusHeaders(this IApplicationBuilder app)
    {
        return app.UseMiddleware<LicenseStatusMiddleware>();
    }
}
