/*
 * The web server's start. It registers the data layer, Core's services and background jobs, the
 * deployment executors and the web services the handlers take; sets up Serilog (console, a daily
 * file and syslog through SyslogSinkBridge), data protection, the cookie, API-key, Negotiate and
 * runtime OIDC schemes, the policies and rate limiters; and listens on the console ports from the
 * Kestrel configuration (HTTPS with the certificate ServerCertificateHolder carries at handshake
 * time) and on the two agent ports, which use the agent-port certificate of the Agent Identity CA.
 * At start it migrates and seeds the database, loads the runtime settings, the server certificate,
 * the licence and the SSO schemes, then maps every route.
 */
using System.Net;
using System.Net.Security;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Core.KeyStorage;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Apple;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Core.Services.Dns;
using Syvanex.TeldaBex.Core.Services.Est;
using Syvanex.TeldaBex.Core.Services.Scep;
using Syvanex.TeldaBex.Core.Services.Syslog;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Data.Repositories;
using Syvanex.TeldaBex.Web;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.ApiSurface.Endpoints;
using Syvanex.TeldaBex.Web.ApiSurface.Middleware;
using Syvanex.TeldaBex.Web.Endpoints;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;
using Syvanex.TeldaBex.Web.Licensing;

var builder = WebApplication.CreateBuilder(args);
// The service name applies when the process runs under the Windows service controller; outside a
// service host this call leaves hosting unchanged.
builder.Host.UseWindowsService(o => o.ServiceName = "Syvanex TeldaBex Web");
// The same configuration instance is later exposed as app.Configuration, so the lambdas below that
// read config per request also see the overrides file added on the next line.
var config = builder.Configuration;
// Ports and HSTS saved in the console take effect from this file at the next start.
config.AddJsonFile(BffEndpoints.ResolveKestrelOverridesPath(builder.Environment, config), optional: true);

// ── Logging ──────────────────────────────────────────────────────────────────
var levelSwitch = new LoggingLevelSwitch();
// Created before the container exists so that the sink handed to Serilog below and the singleton
// that other services resolve are one instance; until its Forwarder is set, the sink drops every
// event.
var syslogBridge = new SyslogSinkBridge();
// Registered so other code can change the minimum level at run time; at start it is set from the
// stored LogLevel setting.
builder.Services.AddSingleton(levelSwitch);
builder.Services.AddSingleton(syslogBridge);
builder.Services.AddSerilog((sp, log) => log
    .MinimumLevel.ControlledBy(levelSwitch)
    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(sp.GetRequiredService<IConfiguration>()["TeldaBex:LogDirectory"]
            ?? (OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvanex", "TeldaBex", "Logs")
                : "logs"),
        "teldabex-web-.log"), rollingInterval: RollingInterval.Day)
    .WriteTo.Sink(new SyslogServerLogSink(syslogBridge)));

// ── Data protection (keys where BackupService backs them up) ─────────────────
builder.Services.Configure<KeyStorageOptions>(config.GetSection(KeyStorageOptions.SectionName));
// Falls back to the default of a fresh KeyStorageOptions when the setting is absent.
var keyStorageDir = config[$"{KeyStorageOptions.SectionName}:KeyDirectoryPath"] ?? new KeyStorageOptions().KeyDirectoryPath;
// An explicit non-empty path wins; an empty string counts as unset. Otherwise the keys go beside
// the key-storage directory: for C:\Data\Keys\ the trim gives C:\Data\Keys, its parent is C:\Data,
// and the result is C:\Data\dataprotection-keys. Without the trim, GetDirectoryName would return
// C:\Data\Keys itself. A path with no parent falls back to AppContext.BaseDirectory.
var dataProtectionDir = config["TeldaBex:DataProtection:KeyDirectoryPath"] is { Length: > 0 } dpDir ? dpDir
    : Path.Combine(Path.GetDirectoryName(keyStorageDir.TrimEnd('\\', '/')) ?? AppContext.BaseDirectory, "dataprotection-keys");
// The fixed application name keeps protected payloads readable if the install moves; by default
// the discriminator derives from the content root path.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionDir))
    .SetApplicationName("Syvanex.TeldaBex");

// ── Data, Core services and background jobs ──────────────────────────────────
builder.Services.AddTeldaBexData(config);
// The inner AuditRepository is built with ActivatorUtilities rather than resolved as
// IAuditRepository, which would resolve this same factory again. Because this registration comes
// after AddTeldaBexData, a single IAuditRepository resolve returns this wrapper, which also hands
// audit records to the syslog forwarder.
builder.Services.AddScoped<IAuditRepository>(sp => new SyslogForwardingAuditRepository(
    ActivatorUtilities.CreateInstance<AuditRepository>(sp),
    sp.GetRequiredService<ISyslogForwarder>(),
    sp.GetRequiredService<ILogger<SyslogForwardingAuditRepository>>()));
builder.Services.AddTeldaBexBackgroundServices(config);
builder.Services.Configure<CrlPublisherOptions>(config.GetSection(CrlPublisherOptions.SectionName));
builder.Services.AddHostedService<CrlPublisherService>();
builder.Services.Configure<AcmePollingOptions>(config.GetSection(AcmePollingOptions.SectionName));
builder.Services.AddHostedService<AcmePollingService>();
builder.Services.AddSingleton<ILocalServerCertInstaller, LocalServerCertInstaller>();
builder.Services.AddTeldaBexDeployment(sp => ActivatorUtilities.CreateInstance<WmiSmbAgentPushTransport>(sp));

builder.Services.AddSingleton<IClock, SystemClock>();
builder.Services.AddSingleton<ILicenseService, ProLicenseService>();
builder.Services.AddScoped<ILicenseUsageService, LicenseUsageService>();
builder.Services.AddScoped<LicenseLoader>();
builder.Services.Configure<LicensingOptions>(config.GetSection(LicensingOptions.SectionName));
builder.Services.AddSingleton<ILicenseConfigProvider, LicenseConfigProvider>();
builder.Services.AddHttpClient<ILicenseServerClient, LicenseGateClient>()
    .ConfigurePrimaryHttpMessageHandler(sp => new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, _, _, errors) =>
            errors == SslPolicyErrors.None || sp.GetRequiredService<ILicenseConfigProvider>().AllowUntrustedTlsSnapshot,
    });
// Registered as a singleton first so the hosted service below is that same instance, and code that
// injects LicenseCallHomeService reaches the running one.
builder.Services.AddSingleton<LicenseCallHomeService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseCallHomeService>());

builder.Services.AddSingleton<IKeyStorageProvider, DpapiFileKeyStorageProvider>();
builder.Services.AddSingleton<ICaTrustStore, WindowsCaTrustStore>();
builder.Services.AddSingleton<IFieldEncryptor, DataProtectionFieldEncryptor>();
builder.Services.AddSingleton<IMfaService, MfaService>();
builder.Services.AddSingleton<IAdLookupService, LdapAdLookupService>();
builder.Services.AddSingleton<IAgentIdentityCaService, AgentIdentityCaService>();
builder.Services.AddSingleton<ISecuritySettingsProvider, SecuritySettingsProvider>();
builder.Services.AddSingleton<ILoginBlockService, LoginBlockService>();
builder.Services.AddSingleton<AgentGroupRuleEngine>();
builder.Services.AddSingleton<ServerCertificateChainFetcher>();
builder.Services.AddSingleton<DnsProviderFactory>();
// Named clients with default settings, obtainable from IHttpClientFactory under these names.
builder.Services.AddHttpClient("Cloudflare");
builder.Services.AddHttpClient("Route53");
builder.Services.AddScoped<ICaEngine, BouncyCastleCaEngine>();
builder.Services.AddScoped<IEstService, EstService>();
builder.Services.AddScoped<IScepService, ScepService>();
builder.Services.AddScoped<ScepAdProvisioningService>();
builder.Services.AddScoped<EnrollmentService>();
builder.Services.AddScoped<PrivateCertificateService>();
builder.Services.AddScoped<AgentGroupProfileService>();
builder.Services.AddScoped<AcmeService>();
builder.Services.AddScoped<CertificateConversionService>();

// ── Web services ─────────────────────────────────────────────────────────────
builder.Services.AddSingleton<ServerCertificateHolder>();
// Scoped, so startup resolves it from the scope created after Build.
builder.Services.AddScoped<IServerTlsCertificateService, ServerTlsCertificateService>();
// These three providers are singletons whose values are loaded by RefreshAsync at start, before
// the pipeline handles any request.
builder.Services.AddSingleton<IHostPinningProvider, HostPinningProvider>();
builder.Services.AddSingleton<IForwardedHeadersProvider, ForwardedHeadersProvider>();
builder.Services.AddSingleton<IManagementIpAllowlistProvider, ManagementIpAllowlistProvider>();
builder.Services.AddSingleton<ConsoleSessionValidator>();
builder.Services.AddSingleton<PasskeyCeremonyStore>();
builder.Services.AddSingleton<SsoProviderSchemeRegistry>();
builder.Services.AddSingleton<ISsoProviderRuntimeManager, SsoProviderRuntimeManager>();
// AddOpenIdConnect is never called here, so the framework's post-configure step is registered by
// hand. Without it, schemes registered at run time would lack the defaults it fills in, such as
// the configuration manager.
builder.Services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, DynamicSsoOptionsConfigurator>();
builder.Services.AddSingleton<IPostConfigureOptions<OpenIdConnectOptions>, OpenIdConnectPostConfigureOptions>();
builder.Services.AddSingleton<IDomainMembership, WindowsDomainMembership>();
builder.Services.AddSingleton<IServiceRestarter, WindowsServiceRestarter>();
builder.Services.AddScoped<IBackupService, BackupService>();
builder.Services.AddScoped<IPersonalisedInstallerService, PersonalisedInstallerService>();
builder.Services.AddSingleton<ISupportBundleService, SupportBundleService>();
builder.Services.AddSingleton<AgentRolloutJobCache>();
builder.Services.AddHostedService<AgentRolloutJobRunnerService>();
builder.Services.AddHostedService<LogCleanupService>();
builder.Services.Configure<ScheduledBackupOptions>(config.GetSection(ScheduledBackupOptions.SectionName));
builder.Services.AddHostedService<ScheduledBackupService>();
builder.Services.AddProblemDetails();
builder.Services.AddExceptionHandler<ProblemDetailsExceptionHandler>();
// Only the max age is set here; HSTS headers are sent only when TeldaBex:Web:HstsEnabled turns on
// UseHsts in the pipeline.
builder.Services.AddHsts(o => o.MaxAge = TimeSpan.FromDays(config.GetValue("TeldaBex:Web:HstsMaxAgeDays", 365)));

// ── Authentication and authorization ─────────────────────────────────────────
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        // A BFF: the SPA gets status codes, not redirects to a login page.
        o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
        // The SPA gets a bare 403 instead of a redirect to an access-denied page.
        o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
        // Both events resolve the singleton validator from the request's services on each call.
        o.Events.OnSigningIn = c => c.HttpContext.RequestServices.GetRequiredService<ConsoleSessionValidator>().OnSigningInAsync(c);
        o.Events.OnValidatePrincipal = c => c.HttpContext.RequestServices.GetRequiredService<ConsoleSessionValidator>().OnValidatePrincipalAsync(c);
    })
    .AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationOptions.SchemeName, null)
    .AddNegotiate();

// A limited session, as judged by AuthorizationPolicies.IsLimitedSession, fails every policy built
// on this check even when authenticated.
static bool FullSession(AuthorizationHandlerContext c) =>
    c.User.Identity?.IsAuthenticated == true && !AuthorizationPolicies.IsLimitedSession(c.User);
// Only the role value users is refused: approvers pass, and so does a principal without any role
// claim, because null differs from users.
static bool ConsoleSession(AuthorizationHandlerContext c) => FullSession(c) && c.User.FindFirst("role")?.Value != "users";
// teldabex:console and BffAuth apply the same assertion. The pwd-change and mfa-enroll policies
// skip FullSession, so limited sessions can use them; each refuses the other step's amr value. The
// two API-key policies accept only the X-Api-Key scheme and require a scope claim equal to the
// policy name.
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("teldabex:console", p => p.RequireAssertion(ConsoleSession))
    .AddPolicy("BffAuth", p => p.RequireAssertion(ConsoleSession))
    .AddPolicy("teldabex:admin", p => p.RequireAssertion(c => FullSession(c) && c.User.HasClaim("role", "admins")))
    .AddPolicy("teldabex:pwd-change", p => p.RequireAuthenticatedUser().RequireAssertion(c => !c.User.HasClaim("amr", "mfa-enroll")))
    .AddPolicy("teldabex:mfa-enroll", p => p.RequireAuthenticatedUser().RequireAssertion(c => !c.User.HasClaim("amr", "pwd-change")))
    .AddPolicy(ApiKeyAuthenticationHandler.ReadPolicy, p => p.AddAuthenticationSchemes(ApiKeyAuthenticationOptions.SchemeName)
        .RequireClaim(ApiKeyAuthenticationHandler.ScopeClaimType, ApiKeyAuthenticationHandler.ReadPolicy))
    .AddPolicy(ApiKeyAuthenticationHandler.EnrollPolicy, p => p.AddAuthenticationSchemes(ApiKeyAuthenticationOptions.SchemeName)
        .RequireClaim(ApiKeyAuthenticationHandler.ScopeClaimType, ApiKeyAuthenticationHandler.EnrollPolicy));

// Per client address and minute; the limits are read per request, so a saved setting applies at once.
static RateLimitPartition<string> PerMinute(HttpContext http, int limit) => limit <= 0
    ? RateLimitPartition.GetNoLimiter("off")
    : RateLimitPartition.GetFixedWindowLimiter($"{http.Connection.RemoteIpAddress}|{limit}",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = limit, Window = TimeSpan.FromMinutes(1) });
// Read per request, so a saved LoginRateLimitPerMinute or ScepRateLimitPerMinute applies to the
// next request; null falls back to configuration, then to 10 and 120.
static SecuritySettings Security(HttpContext http) => http.RequestServices.GetRequiredService<ISecuritySettingsProvider>().Current;
builder.Services.AddRateLimiter(o =>
{
    // Replaces the limiter's default rejection status of 503.
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.AddPolicy("auth", http => PerMinute(http, Security(http).LoginRateLimitPerMinute ?? config.GetValue("TeldaBex:Web:AuthLoginRateLimitPerMinute", 10)));
    o.AddPolicy("scep", http => PerMinute(http, Security(http).ScepRateLimitPerMinute ?? config.GetValue("TeldaBex:Web:ScepRateLimitPerMinute", 120)));
    // A fixed 30 per client address and minute, with no setting to override it.
    o.AddPolicy(PortalRateLimits.Write, http => PerMinute(http, 30));
});

// ── Kestrel ──────────────────────────────────────────────────────────────────
static int PortOf(string? url) => url is null ? 0 : BindingAddress.Parse(url).Port;
// The bootstrap and mutual-TLS agent ports; the defaults apply when the keys are absent.
var agentPort = config.GetValue("TeldaBex:AgentPort", 5011);
var agentAuthPort = config.GetValue("TeldaBex:AgentAuthPort", 5012);
// The OnConnection lambda captures this variable, so the startup step that sets it to the stored
// server FQDN after Build changes the host name used for the agent certificate on later
// handshakes.
var agentHost = Dns.GetHostName();
builder.WebHost.ConfigureKestrel(k =>
{
    // The callback runs when Kestrel's options are built, so the services are taken from the built
    // container.
    var holder = k.ApplicationServices.GetRequiredService<ServerCertificateHolder>();
    var agentCa = k.ApplicationServices.GetRequiredService<IAgentIdentityCaService>();
    // The selector ignores the requested server name and always returns the holder's current leaf.
    // The agent listeners supply their own certificate per connection instead.
    k.ConfigureHttpsDefaults(h => h.ServerCertificateSelector = (_, _) => holder.Leaf);
    // Agent ports: 5011 asks for no client certificate (bootstrap); 5012 accepts any and leaves
    // the check to AgentMtlsFilter.
    foreach (var (port, mtls) in new[] { (agentPort, false), (agentAuthPort, true) })
        k.ListenAnyIP(port, l => l.UseHttps(new TlsHandshakeCallbackOptions
        {
            OnConnection = async c => new SslServerAuthenticationOptions
            {
                ServerCertificate = await agentCa.GetOrProvisionAgentTlsCertAsync(agentHost, ct: c.CancellationToken),
                ClientCertificateRequired = mtls,
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
            },
        }));
});

var app = builder.Build();

// ── Start: database, runtime settings, certificates, licence, SSO ───────────
await using (var scope = app.Services.CreateAsyncScope())
{
    // A scope is needed because IServerTlsCertificateService and LicenseLoader are scoped
    // services.
    var sp = scope.ServiceProvider;
    // Seeding runs first; the settings providers and repositories below read from the database
    // afterwards.
    await sp.GetRequiredService<DatabaseSeeder>().SeedAsync();
    await sp.GetRequiredService<IHostPinningProvider>().RefreshAsync();
    await sp.GetRequiredService<IForwardedHeadersProvider>().RefreshAsync();
    await sp.GetRequiredService<IManagementIpAllowlistProvider>().RefreshAsync();
    // The rate-limiter policies read Current from this provider, so it is loaded before the
    // pipeline starts.
    await sp.GetRequiredService<ISecuritySettingsProvider>().RefreshAsync();
    var system = await sp.GetRequiredService<ISystemSettingsRepository>().GetAsync();
    // The parse ignores case, so "warning" sets Warning; a value that does not parse leaves the
    // switch at its default, Information.
    if (Enum.TryParse<LogEventLevel>(system.LogLevel, true, out var level)) levelSwitch.MinimumLevel = level;
    // An empty normalized value keeps the machine name set earlier.
    if (ServerUrlBuilder.NormalizeFqdn(system.ServerUrl) is { Length: > 0 } fqdn) agentHost = fqdn;
    await sp.GetRequiredService<IServerTlsCertificateService>().InitializeAsync(
        PortOf(app.Configuration["Kestrel:Endpoints:Http:Url"]), PortOf(app.Configuration["Kestrel:Endpoints:Https:Url"]), Dns.GetHostName());
    await sp.GetRequiredService<LicenseLoader>().LoadAsync();
    var sso = sp.GetRequiredService<ISsoProviderRuntimeManager>();
    // Registers one runtime scheme for each provider the repository returns as enabled.
    foreach (var provider in await sp.GetRequiredService<ISsoProviderRepository>().GetEnabledAsync())
        await sso.RegisterAsync(provider);
}

// ── Pipeline ─────────────────────────────────────────────────────────────────
app.UseExceptionHandler();
// Runs first so the checks that follow (HTTPS redirect, host pinning, IP allowlist, rate-limiter
// partitions) see the scheme and client address from the forwarded headers.
app.UseMiddleware<DynamicForwardedHeadersMiddleware>();
// Agent traffic is identified by the local port it arrived on.
var agentPorts = new HashSet<int> { agentPort, agentAuthPort };
app.Use(async (http, next) =>
{
    // Requests that the guard refuses stop here with 421 and the guard's explanation text; the
    // rest of the pipeline never runs for them.
    if (ListenerPortGuard.IsAllowed(http.Connection.LocalPort, http.Request.Path, agentPorts))
    {
        await next(http);
        return;
    }
    http.Response.StatusCode = StatusCodes.Status421MisdirectedRequest;
    await http.Response.WriteAsync(ListenerPortGuard.Explain(http.Connection.LocalPort));
});
// Plain HTTP goes to the HTTPS port, except the paths relying parties fetch without TLS.
var httpsPort = PortOf(app.Configuration["Kestrel:Endpoints:Https:Url"]);
app.Use(async (http, next) =>
{
    if (http.Request.IsHttps || httpsPort <= 0 || PlaintextHttpPaths.IsAllowedWithoutTls(http.Request.Path))
    {
        await next(http);
        return;
    }
    http.Response.Redirect(UriHelper.BuildAbsolute("https", new HostString(http.Request.Host.Host, httpsPort),
        http.Request.PathBase, http.Request.Path, http.Request.QueryString), permanent: false, preserveMethod: true);
});
// Added after the redirect, so only responses that pass on to later middleware receive the header.
if (app.Configuration.GetValue<bool>("TeldaBex:Web:HstsEnabled")) app.UseHsts();
// Host pinning and the IP allowlist run before authentication, so refused requests never reach the
// authentication handlers.
app.UseMiddleware<HostHeaderPinningMiddleware>();
app.UseMiddleware<ManagementIpAllowlistMiddleware>();
app.UseMiddleware<NegotiateHeaderGuardMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
// Comes after authentication and authorization, so unauthenticated or unauthorized requests are
// refused before any rate-limit permit is taken.
app.UseRateLimiter();
app.UseLicenseStatusHeaders();
app.UseStaticFiles();

// ── Routes ───────────────────────────────────────────────────────────────────
app.MapAuthEndpoints();
app.MapBffHandlerEndpoints();
app.MapBffEndpoints(new RateLimiterOptions(), app.Environment.IsDevelopment());
((IEndpointRouteBuilder)app).MapBffEndpoints();
// Every route in this group sits under /bff and needs the teldabex:console policy.
app.MapGroup("/bff").RequireAuthorization("teldabex:console").MapBffEndpoints();
app.MapApprovalRuleEndpoints();
BffEndpoints.MapAgentEndpoints(app);
app.MapAgentGroupEndpoints();
// The empty prefix leaves paths unchanged, but each route mapped through this group still needs
// the teldabex:console policy.
BffEndpoints.Map(app.MapGroup("").RequireAuthorization("teldabex:console"));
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
app.MapCaEndpoints();
app.MapCertificateEndpoints();
app.MapDeviceEndpoints();
app.MapEnrollmentEndpoints();
app.MapEstEndpoints();
app.MapScepEndpoints();
app.MapTemplateEndpoints();

// Blocks until the host shuts down.
app.Run();

public partial class Program { }
