using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Syvanex.TeldaBex.Web.Endpoints;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The web route table: every Map method of the built endpoint files, on a routing-only host (no
/// database). Handler parameter services are registered as placeholders so the endpoints can be
/// built and their metadata read.
/// </summary>
public class WebRouteTests
{
    static readonly Assembly Web = typeof(BffEndpoints).Assembly;

    static List<RouteEndpoint> MapAll()
    {
        var builder = WebApplication.CreateBuilder();
        RegisterHandlerServices(builder.Services);
        var app = builder.Build();

        AuthEndpoints.MapAuthEndpoints(app);
        BffEndpoints.MapBffHandlerEndpoints(app);
        BffEndpoints.MapBffEndpoints(app, new RateLimiterOptions(), false);
        BffEndpoints.MapBffEndpoints((IEndpointRouteBuilder)app);
        BffEndpoints.MapBffEndpoints(app.MapGroup("/bff").RequireAuthorization("teldabex:console"));
        BffEndpoints.MapApprovalRuleEndpoints(app);
        BffEndpoints.MapAgentEndpoints(app);
        BffEndpoints.MapAgentGroupEndpoints(app);
        BffEndpoints.Map(app);
        AgentEndpoints.MapAgentEndpoints(app);
        app.MapAgentCaEndpoints();
        app.MapBffAgentInstallerEndpoints();
        app.MapBffAgentRolloutEndpoints();
        app.MapBffBackupEndpoints();
        app.MapDeploymentEndpoints();
        app.MapBffEulaEndpoints();
        app.MapBffLicenseEndpoints();
        app.MapPrivateCertEndpoints();
        app.MapBffScepTokenEndpoints();
        app.MapScriptSigningEndpoints();
        app.MapBffSsoProviderEndpoints();
        app.MapBffSupportEndpoints();
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.CaEndpoints.MapCaEndpoints(app);
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.CertificateEndpoints.MapCertificateEndpoints(app);
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.DeviceEndpoints.MapDeviceEndpoints(app);
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.EnrollmentEndpoints.MapEnrollmentEndpoints(app);
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.EstEndpoints.MapEstEndpoints(app);
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.ScepEndpoints.MapScepEndpoints(app);
        Syvanex.TeldaBex.Web.ApiSurface.Endpoints.TemplateEndpoints.MapTemplateEndpoints(app);

        return ((IEndpointRouteBuilder)app).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>().ToList();
    }

    [Fact]
    public void RouteTable_MapsEveryHandlerOnce_AndNoMethodPathTwice()
    {
        var endpoints = MapAll();

        // Method + path, with route parameter names and constraints left out: two such routes
        // would match the same requests.
        var dupes = endpoints
            .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? ["*"])
                .Select(m => m + " " + Regex.Replace(e.RoutePattern.RawText!.TrimEnd('/'), @"\{[^}]*\}", "{}").ToLowerInvariant()))
            .GroupBy(k => k).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        Assert.Empty(dupes);

        // Every named handler method of the BFF and auth endpoint classes is the handler of
        // exactly one endpoint.
        var mapped = endpoints.Select(e => e.Metadata.GetMetadata<MethodInfo>()).Where(m => m is not null).ToList();
        var handlers = new[] { typeof(BffEndpoints), typeof(AuthEndpoints) }
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(m => !m.Name.Contains('<') && (m.ReturnType == typeof(IResult) || m.ReturnType == typeof(Task<IResult>)))
            // Shared result helpers, not handlers.
            .Where(m => m.Name is not ("IssueSessionAfterAuthAsync" or "RefuseAdLinkedTemplate" or "AdLinkConflict"
                or "RefuseAdLinkageOnNonJoinedServer" or "ValidateApprovalRuleInputAsync"))
            .ToList();
        var wrong = handlers.Where(h => mapped.Count(m => m == h) != 1)
            .Select(h => $"{h.DeclaringType!.Name}.{h.Name} x{mapped.Count(m => m == h)}").ToList();
        Assert.Empty(wrong);
    }

    // Parameters that are neither request data nor registered framework services get a placeholder
    // registration, so minimal-API binding treats them as services as the real host does.
    static void RegisterHandlerServices(IServiceCollection services)
    {
        var special = new[] { typeof(HttpContext), typeof(HttpRequest), typeof(HttpResponse), typeof(System.Security.Claims.ClaimsPrincipal),
            typeof(IFormFile), typeof(IFormFileCollection), typeof(IFormCollection), typeof(Stream), typeof(string) };
        var types = Web.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .SelectMany(m => m.GetParameters()).Select(p => p.ParameterType)
            .Where(t => (t.IsInterface || t.IsClass) && !t.IsArray && !t.IsByRef && !t.ContainsGenericParameters && !special.Contains(t)
                        && t.GetMethod("<Clone>$") is null
                        && t.Namespace is not ("Syvanex.TeldaBex.Web.Endpoints" or "Syvanex.TeldaBex.Web.ApiSurface.Contracts"))
            .Distinct().ToList();
        foreach (var t in types)
        {
            if (services.Any(d => d.ServiceType == t || (t.IsGenericType && d.ServiceType == t.GetGenericTypeDefinition())))
                continue;
            if (t.IsInterface)
                services.AddSingleton(t, DispatchProxy.Create(t, typeof(Placeholder)));
            else
                services.AddSingleton(t, _ => throw new InvalidOperationException($"{t.Name} is a route-test placeholder."));
        }
    }

    public class Placeholder : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException($"{targetMethod?.Name} called on a route-test placeholder.");
    }
}
