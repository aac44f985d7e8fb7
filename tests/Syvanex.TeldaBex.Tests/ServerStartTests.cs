using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Syvanex.TeldaBex.Web.Endpoints;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// The real Program against a fresh database: it migrates and seeds at start, and the built-in
/// admin signs in the way a new user does.
/// </summary>
public class ServerStartTests : IClassFixture<ServerStartTests.Server>
{
    public class Server : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            var admin = PgAdmin;
            var name = "teldabex_start_" + Guid.NewGuid().ToString("N");
            using (var conn = new NpgsqlConnection(admin))
            {
                conn.Open();
                using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", conn);
                cmd.ExecuteNonQuery();
            }
            builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:PostgreSql"] = new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString,
            }));
            // Each server's own key folder: its first keys are made under its own machine secret.
            builder.UseSetting("TeldaBex:KeyStorage:KeyDirectoryPath", Path.Combine(Path.GetTempPath(), name, "keys"));
            // The Negotiate handler needs the per-connection items Kestrel has and the test server lacks.
            builder.ConfigureServices(s => s.AddSingleton<IStartupFilter, ConnectionItems>());
        }

        /// <summary>The built-in admin's first sign-in: the default password, changed to <paramref name="newPassword"/>.</summary>
        public static async Task FirstSignInAsync(HttpClient client, string newPassword)
        {
            await client.PostAsJsonAsync("/auth/login", new { username = "admin", password = "TeldaBex-Change-Me!" });
            var change = await client.PostAsJsonAsync("/auth/change-password", new { currentPassword = "TeldaBex-Change-Me!", newPassword });
            Assert.Equal(HttpStatusCode.OK, change.StatusCode);
        }
    }

    sealed class ConnectionItems : IStartupFilter, IConnectionItemsFeature
    {
        public IDictionary<object, object?> Items { get; set; } = new ItemsDictionary();

        // Like Kestrel's: a missing key reads as null.
        sealed class ItemsDictionary : Dictionary<object, object?>, IDictionary<object, object?>
        {
            object? IDictionary<object, object?>.this[object key]
            {
                get => TryGetValue(key, out var value) ? value : null;
                set => this[key] = value;
            }
        }

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((http, nextMiddleware) =>
            {
                http.Features.Set<IConnectionItemsFeature>(new ConnectionItems());
                return nextMiddleware(http);
            });
            next(app);
        };
    }

    readonly Server _server;

    public ServerStartTests(Server server) => _server = server;

    [Fact]
    public async Task Builtin_admin_signs_in_changes_the_default_password_and_reads_the_dashboard()
    {
        var client = _server.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/bff/dashboard")).StatusCode);
        var login = await client.PostAsJsonAsync("/auth/login", new { username = "admin", password = "TeldaBex-Change-Me!" });
        Assert.True((await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("passwordChangeRequired").GetBoolean());
        // The forced-change session opens nothing but the password change.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/bff/dashboard")).StatusCode);

        var change = await client.PostAsJsonAsync("/auth/change-password",
            new { currentPassword = "TeldaBex-Change-Me!", newPassword = "Start-Test-Passw0rd!" });
        Assert.Equal(HttpStatusCode.OK, change.StatusCode);

        var dashboard = await client.GetAsync("/bff/dashboard");
        Assert.Equal(HttpStatusCode.OK, dashboard.StatusCode);
        Assert.Equal("application/json", dashboard.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public void Program_maps_every_handler_once_and_no_two_routes_on_the_same_method_and_path()
    {
        var endpoints = _server.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>().ToList();
        // Method + path, with route parameter names and constraints left out: two such routes
        // would match the same requests.
        var routes = endpoints
            .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? ["*"])
                .Select(m => m + " " + Regex.Replace(e.RoutePattern.RawText!.TrimEnd('/'), @"\{[^}]*\}", "{}").ToLowerInvariant()))
            .ToList();
        Assert.Contains("GET /bff/dashboard", routes);
        Assert.Empty(routes.GroupBy(r => r).Where(g => g.Count() > 1).Select(g => g.Key));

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
        Assert.Empty(handlers.Where(h => mapped.Count(m => m == h) != 1)
            .Select(h => $"{h.DeclaringType!.Name}.{h.Name} x{mapped.Count(m => m == h)}"));
    }
}
