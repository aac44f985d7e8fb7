/*
 * Configures and runs the Windows machine agent as a Windows service. It mirrors the macOS agent's
 * host: unprefixed environment variables are dropped, the installed agent-*.cfg beside the
 * executable is the configuration, logs go to %ProgramData%\Syvanex\TeldaBex\Agent\logs, and the
 * same core workers, stores and three named HTTP clients are registered, with the Windows
 * platform pieces (DPAPI, LocalMachine stores, key ACLs, WMI, sc.exe, WinRM) and the named-pipe
 * relay for the per-user agent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Extensions.Http;
using Serilog;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;
using Syvanex.TeldaBex.Agent.Core.Workers;
using Syvanex.TeldaBex.Agent.Windows.Crypto;
using Syvanex.TeldaBex.Agent.Windows.Deployment;
using Syvanex.TeldaBex.Agent.Windows.Hardware;
using Syvanex.TeldaBex.Agent.Windows.Platform;
using Syvanex.TeldaBex.Agent.Windows.Relay;

namespace Syvanex.TeldaBex.Agent.Windows;

/// <summary>
/// Holds Main plus the helpers that build the named HTTP clients and check the server certificate;
/// the Windows-only mark covers the service host, DPAPI, WMI and named-pipe pieces registered here.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Program
{
    /// <summary>The Windows service name, for the service host and <c>sc.exe</c>.</summary>
    internal const string ServiceName = "TeldaBexAgent";

    /// <summary>
    /// Builds the host in a set order (configuration sources first, then logging, options and
    /// services) and then runs it until the service is stopped.
    /// </summary>
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // This name must match the one WindowsServiceController passes to sc.exe, because both
        // refer to Program.ServiceName.
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);

        // Only environment variable sources with no prefix are removed, so prefixed sources still
        // apply; ToList takes a copy first because removing from Sources while enumerating it
        // would throw.
        foreach (var source in builder.Configuration.Sources.OfType<EnvironmentVariablesConfigurationSource>()
            .Where(s => string.IsNullOrEmpty(s.Prefix))
            .ToList())
            builder.Configuration.Sources.Remove(source);

        // The installed config is \Program Files\Syvanex\TeldaBex\Agent\agent-<BASEURL>.cfg (JSON),
        // beside the executable; the enrolment-token scrubber rewrites that same file. The command
        // line is added again so that it still wins.
        var configPath = Directory.EnumerateFiles(AppContext.BaseDirectory, "agent-*.cfg")
            .Order(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // With no agent-*.cfg beside the executable, nothing is added here, so BaseUrl must come
        // from the command line or a prefixed variable, or the options check at startup fails. If
        // several files match, the first in case-insensitive order is used. Sources added later
        // win, so the command line added after the JSON overrides it.
        if (configPath is not null)
            builder.Configuration.AddJsonFile(configPath, optional: false, reloadOnChange: false).AddCommandLine(args);

        // CommonApplicationData is the ProgramData folder; the Serilog file sink inserts the day
        // into "agent-.log", caps each file at 1,073,741,824 bytes (1024³) and keeps 30 files.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Syvanex", "TeldaBex", "Agent", "logs");
        // Levels and extra sinks can come from configuration, so this factory reads
        // builder.Configuration after the agent-*.cfg file has been added.
        builder.Services.AddSerilog((services, lc) => lc
            .ReadFrom.Configuration(builder.Configuration)
            .ReadFrom.Services(services)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(logDir, "agent-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 30));

        // ── Options ──────────────────────────────────────────────────────────
        builder.Services
            .AddOptions<AgentOptions>()
            .Bind(builder.Configuration.GetSection("TeldaBex"))
            .Validate(o => !string.IsNullOrWhiteSpace(o.Server.BaseUrl), "TeldaBex:Server:BaseUrl must be set.")
            .ValidateOnStart();

        // ── Platform ──────────────────────────────────────────────────────────
        builder.Services.AddSingleton<IProcessRunner, ProcessRunner>();
        // As a singleton, its WMI queries and version lookup run once, on first resolution.
        builder.Services.AddSingleton<IHardwareInfoProvider, WindowsHardwareInfoProvider>();
        // Reading IOptions.Value here runs the BaseUrl validation, so a missing BaseUrl surfaces
        // when this provider is first resolved.
        builder.Services.AddSingleton<IAgentSettingsProvider>(sp =>
        {
            var settings = new AgentSettingsProvider();
            settings.Initialise(sp.GetRequiredService<IOptions<AgentOptions>>().Value);
            return settings;
        });
        // The mTLS handlers below share this one provider, so every mTLS client offers the same
        // certificate.
        builder.Services.AddSingleton<MtlsCertificateProvider>();
        builder.Services.AddSingleton<MtlsRekeySignal>();

        // ── State stores ──────────────────────────────────────────────────────
        builder.Services.AddSingleton<IDeviceIdStore, FileDeviceIdStore>();
        builder.Services.AddSingleton<IEnrollmentStateStore, FileEnrollmentStateStore>();
        builder.Services.AddSingleton<IDeploymentStateStore, FileDeploymentStateStore>();

        // ── Crypto and deployment ─────────────────────────────────────────────
        builder.Services.AddSingleton<IKeyGenerator, BouncyCastleKeyGenerator>();
        builder.Services.AddSingleton<IPfxBuilder, BouncyCastlePfxBuilder>();
        builder.Services.AddSingleton<IKeyProtector, DpapiKeyProtector>();
        builder.Services.AddSingleton<ICertificateStore, WindowsCertificateStore>();
        builder.Services.AddSingleton<IPrivateKeyAclManager, WindowsPrivateKeyAclManager>();

        // ── Platform hooks ────────────────────────────────────────────────────
        builder.Services.AddSingleton<IServiceController, WindowsServiceController>();
        // This hook builds the WinRM listener's host name from IHardwareInfoProvider.Fqdn and runs
        // winrm.cmd through the shared IProcessRunner.
        builder.Services.AddSingleton<IActiveCertificateHook, WinRmHttpsCertificateHook>();
        builder.Services.AddSingleton<IClientCertificateFactory, WindowsClientCertificateFactory>();
        builder.Services.AddSingleton<IIdentityFilePermissions, WindowsIdentityFilePermissions>();
        // When no agent-*.cfg was found, the scrubber targets agent.cfg in the base directory, a
        // file that was not loaded as configuration.
        builder.Services.AddSingleton<IEnrolmentTokenScrubber>(sp => new JsonConfigEnrolmentTokenScrubber(
            configPath ?? Path.Combine(AppContext.BaseDirectory, "agent.cfg"),
            sp.GetRequiredService<ILogger<JsonConfigEnrolmentTokenScrubber>>()));

        // ── HTTP clients ──────────────────────────────────────────────────────
        // "AgentBootstrap" (bootstrap port, machine-account Negotiate, no client certificate),
        // "AgentAuth" (mTLS) and "AgentUserRelay" (mTLS, connections not reused).
        AddAgentClient(builder.Services, "AgentBootstrap", mtls: false, pooled: true);
        // Same mTLS port and client certificate as the relay client below, but pooled, so it also
        // sends the machine's default credentials.
        AddAgentClient(builder.Services, "AgentAuth", mtls: true, pooled: true);
        // Unpooled: PooledConnectionLifetime of zero means no connection is reused, and no default
        // credentials are set.
        AddAgentClient(builder.Services, "AgentUserRelay", mtls: true, pooled: false);
        builder.Services.AddSingleton<ITeldaBexClient, TeldaBexClient>();

        // As LocalSystem the default credentials are the machine account; no ticket to prepare.
        builder.Services.AddSingleton<IMachineKerberos, NoOpMachineKerberos>();

        // ── User-agent relay ──────────────────────────────────────────────────
        // TeldaBex:Relay:Enabled=false leaves the relay unregistered.
        if (builder.Configuration.GetValue<bool?>("TeldaBex:Relay:Enabled") ?? true)
        {
            // The relay is registered only when it is enabled; this value is the name of the pipe
            // under \\.\pipe\.
            var pipeName = builder.Configuration.GetValue<string>("TeldaBex:Relay:PipeName") ?? "TeldaBexUserAgentRelay";
            builder.Services.AddSingleton<IUserAgentClient>(sp => new UserAgentClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("AgentUserRelay"),
                sp.GetRequiredService<ILogger<UserAgentClient>>()));
            builder.Services.AddSingleton(sp => new RelayNegotiateTarget(
                "HTTP/" + new Uri(BuildBaseUrl(sp.GetRequiredService<IOptions<AgentOptions>>().Value.Server, auth: true)).Host));
            // UserReenrollBroadcast is registered further down, but resolution happens only after
            // Build, so GetService still finds that singleton.
            builder.Services.AddSingleton(sp => new RelayDispatcher(
                sp.GetRequiredService<IUserAgentClient>(),
                sp.GetRequiredService<ILogger<RelayDispatcher>>(),
                sp.GetService<UserReenrollBroadcast>(),
                sp.GetRequiredService<RelayNegotiateTarget>().Spn));
            // A factory is needed because the pipe name is a plain string that the container
            // cannot supply.
            builder.Services.AddSingleton<IHostedService>(sp => new NamedPipeRelayService(
                sp.GetRequiredService<RelayDispatcher>(),
                pipeName,
                sp.GetRequiredService<ILogger<NamedPipeRelayService>>()));
        }

        // ── Hosted workers ────────────────────────────────────────────────────
        builder.Services.AddHostedService<BootstrapWorker>();
        // This singleton is resolved by RelayDispatcher as well as by any worker that takes it, so
        // they share one instance.
        builder.Services.AddSingleton<UserReenrollBroadcast>();
        builder.Services.AddHostedService<HeartbeatWorker>();
        builder.Services.AddHostedService<EnrollmentWorker>();
        builder.Services.AddHostedService<RenewalWorker>();
        builder.Services.AddHostedService<MtlsRenewalWorker>();
        builder.Services.AddHostedService<DeploymentWorker>();

        // The host starts its hosted services in the order they were registered, and RunAsync
        // returns when the service is stopped. Disposing the host then releases the singletons.
        using var host = builder.Build();
        await host.RunAsync();
    }

    /// <summary>
    /// The mtls flag selects the mTLS port and a client certificate. The pooled flag chooses
    /// between sending default credentials over reused connections and using no credentials with no
    /// reuse.
    /// </summary>
    private static void AddAgentClient(IServiceCollection services, string name, bool mtls, bool pooled)
    {
        // Every named client retries transient failures (network errors, 5xx, 408) three times,
        // waiting 2, 4 and 8 seconds. HttpClient.Timeout covers the whole handler pipeline, so all
        // attempts share one timeout.
        services
            .AddHttpClient(name, (sp, client) =>
            {
                var opts = sp.GetRequiredService<IOptions<AgentOptions>>().Value.Server;
                client.BaseAddress = new Uri(BuildBaseUrl(opts, auth: mtls));
                // A configured timeout of zero or less becomes one second.
                client.Timeout = TimeSpan.FromSeconds(Math.Max(1, opts.RequestTimeoutSeconds));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Syvanex TeldaBex-Agent/Windows");
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var opts = sp.GetRequiredService<IOptions<AgentOptions>>().Value.Server;
                var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Syvanex.TeldaBex.Agent.ServerCertValidation");
                // Only TLS 1.2 and 1.3 are allowed, and the callback's result replaces the default
                // chain and name check.
                var ssl = new SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    RemoteCertificateValidationCallback = (_, serverCert, _, _) => ValidateServerCert(serverCert, opts, logger),
                };
                if (mtls)
                {
                    // The callback asks the provider on each handshake, so the certificate the
                    // provider holds at that moment is the one offered.
                    var certProvider = sp.GetRequiredService<MtlsCertificateProvider>();
                    ssl.ClientCertificates = new X509CertificateCollection();
                    certProvider.AttachToHandler(ssl.ClientCertificates);
                    ssl.LocalCertificateSelectionCallback = (_, _, _, _, _) => certProvider.TryGetCertificate();
                }
                var handler = new SocketsHttpHandler { SslOptions = ssl };
                if (pooled)
                    handler.Credentials = CredentialCache.DefaultCredentials;
                else
                    handler.PooledConnectionLifetime = TimeSpan.Zero;
                return handler;
            })
            .AddPolicyHandler(HttpPolicyExtensions.HandleTransientHttpError()
                .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt))));
    }

    /// <summary>BaseUrl with the bootstrap port, or with the mTLS port when <paramref name="auth"/> is set.</summary>
    private static string BuildBaseUrl(ServerOptions opts, bool auth)
    {
        var baseUrl = opts.BaseUrl.EndsWith('/') ? opts.BaseUrl : opts.BaseUrl + "/";
        // For example, with AgentPort 8080 and AgentAuthPort 0, both auth and non-auth clients get
        // 8080.
        var port = auth && opts.AgentAuthPort > 0 ? opts.AgentAuthPort : opts.AgentPort;
        // A port of zero or less leaves the URL's own port, or its scheme default, in place.
        return port <= 0 ? baseUrl : new UriBuilder(new Uri(baseUrl)) { Port = port }.Uri.ToString();
    }

    /// <summary>
    /// Trust on first use until the Agent Identity CA is pinned; then the server leaf must chain to
    /// a pinned CA generation, be valid, and match ExpectedServerFqdn when that is set.
    /// </summary>
    private static bool ValidateServerCert(X509Certificate? serverCert, ServerOptions opts, Microsoft.Extensions.Logging.ILogger logger)
    {
        // A relative CA path is resolved under the ProgramData folder.
        var caPath = opts.AgentIdentityCaCertPath;
        if (!Path.IsPathRooted(caPath))
            caPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), caPath);
        // Until the CA file exists, every certificate is accepted, including a missing one, since
        // this check comes before the null check.
        if (!File.Exists(caPath))
        {
            logger.LogDebug("Agent Identity CA not yet pinned; accepting server cert for bootstrap (TOFU).");
            return true;
        }
        if (serverCert is null)
        {
            logger.LogWarning("No server certificate presented; rejecting.");
            return false;
        }

        var caCerts = new X509Certificate2Collection();
        try
        {
            // Every certificate in the PEM bundle is imported, one per pinned CA generation.
            caCerts.ImportFromPem(File.ReadAllText(caPath));
            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            var serverBc = parser.ReadCertificate(serverCert.Export(X509ContentType.Cert));
            // The check is made ten minutes ahead. A leaf that expires within ten minutes throws,
            // and the catch turns that into a rejection. A leaf that becomes valid within ten
            // minutes passes.
            serverBc.CheckValidity(DateTime.UtcNow.AddMinutes(10));
            // A generation matches when the leaf's signature verifies under that CA's public key.
            // One match is enough, and a failed Verify just counts as no match.
            var matched = caCerts.Any(ca =>
            {
                try { serverBc.Verify(parser.ReadCertificate(ca.RawData).GetPublicKey()); return true; }
                catch { return false; }
            });
            if (!matched)
            {
                logger.LogWarning("Server cert is not signed by any pinned Agent Identity CA generation ({Count} pinned).", caCerts.Count);
                return false;
            }
            // The host name is compared only when ExpectedServerFqdn is set. Otherwise a CA-signed
            // leaf passes for any name.
            if (!string.IsNullOrWhiteSpace(opts.ExpectedServerFqdn))
            {
                using var x509 = X509CertificateLoader.LoadCertificate(serverCert.Export(X509ContentType.Cert));
                if (!x509.MatchesHostname(opts.ExpectedServerFqdn))
                {
                    logger.LogWarning("Server certificate does not present the expected FQDN '{Fqdn}'; rejecting.", opts.ExpectedServerFqdn);
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure here rejects the certificate: an unreadable PEM, a leaf that will not
            // parse, or one outside its validity window.
            logger.LogWarning(ex, "Server cert validation against pinned Agent Identity CA failed.");
            return false;
        }
        finally
        {
            // Runs on every exit path, so the imported CA certificates are always released.
            foreach (var ca in caCerts) ca.Dispose();
        }
    }
}
