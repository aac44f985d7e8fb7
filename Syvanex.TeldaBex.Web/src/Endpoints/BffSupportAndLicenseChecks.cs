/*
 * Gives console admins a download of a diagnostic support bundle, writes an audit entry for it,
 * and checks the licence on requests. The bundle endpoint makes the archive, records who asked for
 * it, and then streams the file, which is deleted once it has been sent. The endpoint filter
 * blocks a route whose licence predicate fails. The middleware leaves every request through but
 * adds a status header when the licence is in grace or has expired.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Web.Endpoints
{
    /// <summary>
    /// Both lifecycle day counts are nullable, so a client may leave them out.
    /// </summary>
    public sealed record CreateSsoProviderRequest(string Slug, Syvanex.TeldaBex.Core.Models.SsoProviderType ProviderType, string DisplayName, bool Enabled, string Authority, string ClientId, string ClientSecret, string Scopes, string GroupClaimName, string DefaultRole, System.Collections.Generic.List<OidcGroupMappingRequest> GroupMappings, bool LifecycleEnabled, System.Nullable<int> InactiveDaysBeforeDisable, System.Nullable<int> DaysAfterDisableBeforeDelete);

    /// <summary>
    /// Has no Slug or ProviderType, so an update cannot carry them; Enabled and LifecycleEnabled
    /// are nullable here, so a client can leave them absent instead of sending false.
    /// </summary>
    public sealed record UpdateSsoProviderRequest(string DisplayName, System.Nullable<bool> Enabled, string Authority, string ClientId, string ClientSecret, string Scopes, string GroupClaimName, string DefaultRole, System.Collections.Generic.List<OidcGroupMappingRequest> GroupMappings, System.Nullable<bool> LifecycleEnabled, System.Nullable<int> InactiveDaysBeforeDisable, System.Nullable<int> DaysAfterDisableBeforeDelete);

    public static class BffSupportEndpoints
    {
        public static void MapBffSupportEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
        {
            // Every route in this group needs the teldabex:console authorization policy.
            var group = app.MapGroup("/bff/support").RequireAuthorization("teldabex:console");

            group.MapPost("/bundle", async (
                Syvanex.TeldaBex.Web.Infrastructure.ISupportBundleService support,
                Syvanex.TeldaBex.Core.Abstractions.IAuditRepository audit,
                HttpContext http,
                ILogger<Program> logger,
                System.Threading.CancellationToken ct) =>
            {
                // Declared outside the try so that the result can still be used after the catch
                // has returned.
                Syvanex.TeldaBex.Web.Infrastructure.SupportBundleResult result;
                try
                {
                    result = await support.CreateAsync(ct);
                }
                catch (System.Exception ex)
                {
                    logger.LogError(ex, "Support bundle creation failed");
                    // Returns early with a 500 problem that carries the exception message, so a
                    // failed bundle writes no audit entry.
                    return Results.Problem(detail: ex.Message, statusCode: 500, title: "Support bundle failed");
                }

                // Uses "admin" as the actor when the principal has no name.
                var actor = http.User.Identity?.Name ?? "admin";
                // Writes the audit entry before the file is opened, so the entry exists even if
                // the download then fails.
                try
                {
                    await audit.AddAsync(new Syvanex.TeldaBex.Core.Models.AuditLogEntry
                    {
                        EventType = "Support.BundleCreated",
                        ActorIdentity = actor,
                        ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                        ResourceType = "Support",
                        Description = $"Diagnostic support bundle created ({result.LogFileCount} log file(s)).",
                    }, ct);
                }
                catch
                {
                    System.IO.File.Delete(result.FilePath);
                    throw;
                }

                // DeleteOnClose removes the bundle when the stream is disposed, and FileShare.None
                // stops anything else opening it while it is read; the buffer is 1048576 bytes,
                // which is 1 MiB.
                var stream = new System.IO.FileStream(
                    result.FilePath,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.None,
                    1048576,
                    System.IO.FileOptions.DeleteOnClose | System.IO.FileOptions.Asynchronous);

                // Results.File writes the stream to the response and then disposes it, which is
                // the point at which the temporary archive is deleted.
                return Results.File(stream, "application/zip", result.SuggestedFileName);
            });
        }
    }
}
namespace Syvanex.TeldaBex.Web.ApiSurface.Middleware
{
    public static class LicenseFeatureFilter
    {
        /// <summary>
        /// Wraps a predicate over the licence constraints and a display name in a filter that can
        /// be attached to an endpoint.
        /// </summary>
        public static Microsoft.AspNetCore.Http.IEndpointFilter Require(System.Func<Syvanex.TeldaBex.Core.Abstractions.LicenseConstraints, bool> featurePredicate, string featureName)
        {
            return new FeatureGateFilter(featurePredicate, featureName);
        }

        private sealed class FeatureGateFilter : Microsoft.AspNetCore.Http.IEndpointFilter
        {
            private readonly System.Func<Syvanex.TeldaBex.Core.Abstractions.LicenseConstraints, bool> _featurePredicate;
            private readonly string _featureName;

            public FeatureGateFilter(System.Func<Syvanex.TeldaBex.Core.Abstractions.LicenseConstraints, bool> featurePredicate, string featureName)
            {
                _featurePredicate = featurePredicate;
                _featureName = featureName;
            }

            public async System.Threading.Tasks.ValueTask<object> InvokeAsync(Microsoft.AspNetCore.Http.EndpointFilterInvocationContext context, Microsoft.AspNetCore.Http.EndpointFilterDelegate next)
            {
                // Resolves the licence service from the request's services each time, so a newly
                // installed key takes effect without a restart.
                var constraints = context.HttpContext.RequestServices
                    .GetRequiredService<Syvanex.TeldaBex.Core.Abstractions.ILicenseService>()
                    .GetConstraints();

                // When the predicate fails, the endpoint is never run and the client gets a 402
                // Payment Required problem that names the current tier.
                if (!_featurePredicate(constraints))
                {
                    var title = _featureName + " requires a Pro license";
                    return Results.Problem(
                        detail: $"The {_featureName} feature is not available on the {constraints.Tier} tier. " +
                                "Install a Pro license key via Settings -> License in the admin console to unlock this feature.",
                        statusCode: 402,
                        title: title,
                        type: "https://docs.example/errors/feature-not-licensed");
                }

                // When the predicate holds, the call passes through to the endpoint unchanged.
                return await next(context);
            }
        }
    }
    public sealed class LicenseStatusMiddleware
    {
        private readonly Microsoft.AspNetCore.Http.RequestDelegate _next;

        public LicenseStatusMiddleware(Microsoft.AspNetCore.Http.RequestDelegate next)
        {
            _next = next;
        }

        public const string HeaderName = "X-TeldaBex-License-Status";

        public async System.Threading.Tasks.Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext context, Syvanex.TeldaBex.Core.Abstractions.ILicenseService license)
        {
            // Reads the constraints once, before the rest of the pipeline runs; the callbacks
            // below capture that value.
            var constraints = license.GetConstraints();
            switch (constraints.Status)
            {
                case Syvanex.TeldaBex.Core.Abstractions.LicenseStatus.GracePeriod:
                    // Adds the header through OnStarting, because headers can no longer be set
                    // once the response has begun.
                    context.Response.OnStarting(() =>
                    {
                        // A null GraceDaysRemaining becomes 0; with 5 days left the header is
                        // "grace-period; days-remaining=5".
                        context.Response.Headers[HeaderName] = $"grace-period; days-remaining={constraints.GraceDaysRemaining.GetValueOrDefault()}";
                        return System.Threading.Tasks.Task.CompletedTask;
                    });
                    break;
                case Syvanex.TeldaBex.Core.Abstractions.LicenseStatus.Expired:
                    context.Response.OnStarting(() =>
                    {
                        context.Response.Headers[HeaderName] = "expired";
                        return System.Threading.Tasks.Task.CompletedTask;
                    });
                    // Any other status adds no header.
                    break;
            }

            // Always calls the next step, so this middleware only adds information and never
            // blocks a request.
            await _next(context);
        }
    }
}
