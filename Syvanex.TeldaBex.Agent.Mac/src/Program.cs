/*
 * Entry point of the macOS agent daemon. It either performs a one-off identity reset and exits, or
 * builds a generic host, wires its services and runs it until shutdown. Configuration binds from
 * the TeldaBex section after unprefixed environment variables are dropped. AgentOptions.Server
 * then feeds three named HttpClients that differ in base URL, client certificate and connection
 * reuse. All three check the server against CA certificates pinned in a PEM file that is re-read
 * on every handshake, and accept any server while that file is absent. The per-user relay is
 * registered unless TeldaBex:Relay:Enabled is explicitly false.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.State;
using Syvanex.TeldaBex.Agent.Core.Workers;
using Syvanex.TeldaBex.Agent.Mac.Crypto;
using Syvanex.TeldaBex.Agent.Mac.Deployment;
using Syvanex.TeldaBex.Agent.Mac.Hardware;
using Syvanex.TeldaBex.Agent.Mac.Platform;
using Syvanex.TeldaBex.Agent.Mac.Kerberos;
using Syvanex.TeldaBex.Agent.Mac.Relay;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;
using Syvanex.TeldaBex.Agent.Mac.Profiles;
using Polly;
using Polly.Extensions.Http;
using Serilog;

namespace Syvanex.TeldaBex.Agent.Mac;

/// <summary>
/// Marks the whole class macOS-only for the platform-compatibility analyzer, which covers the
/// Keychain and launchd types it registers.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public static class Program
{
    public static async Task Main(string[] args)
    {
        // ── --reset-identity: wipe the agent's identity + local crypto, then exit ──
        if (args.Any(a => string.Equals(a, "--reset-identity", StringComparison.OrdinalIgnoreCase)))
        {
            // The reset runs before any host, configuration or logging is built, so it needs no
            // appsettings and does not start any worker. Its 0 or 1 result becomes the process
            // exit code.
            Environment.ExitCode = ResetIdentity();
            return;
        }

        // CreateApplicationBuilder loads JSON settings, environment variables and the command
        // line. The loop below copies the unprefixed environment sources with ToList first,
        // because removing from Sources while enumerating it would throw.
        var builder = Host.CreateApplicationBuilder(args);

        // HostApplicationBuilder.Configuration includes Environment variables (prefix-less) — remove
        // them so they don't feed Bind("TeldaBex"). Prefixed environment sources are left in place.
        foreach (var source in builder.Configuration.Sources
            .OfType<Microsoft.Extensions.Configuration.EnvironmentVariables.EnvironmentVariablesConfigurationSource>()
            .Where(s => string.IsNullOrEmpty(s.Prefix))
            .ToList())
            builder.Configuration.Sources.Remove(source);

        // /Library/Logs/Syvanex/TeldaBex/Agent is the log dir on macOS.
        const string logDir = "/Library/Logs/Syvanex/TeldaBex/Agent";
        // CreateDirectory does nothing when the directory already exists; if it cannot be created,
        // the exception escapes Main and the daemon does not start.
        Directory.CreateDirectory(logDir);
        // Serilog settings in configuration are applied first, then a console sink and a daily
        // rolling file named agent- plus the date. Each day's file is capped at 1 GiB
        // (1024*1024*1024 bytes); once that cap is hit, Serilog stops writing to it until the next
        // day's file. At most 30 files are kept.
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

        // Hardware info. Registered as the concrete type as well, and
        // IHardwareInfoProvider resolves to that same instance.
        builder.Services.AddSingleton<MacHardwareInfoProvider>();
        // The factory returns the registered MacHardwareInfoProvider, so code asking for the
        // interface and code asking for the concrete type share one instance.
        builder.Services.AddSingleton<IHardwareInfoProvider>(sp => sp.GetRequiredService<MacHardwareInfoProvider>());

        // Settings provider is hydrated from AgentOptions.
        builder.Services.AddSingleton<IAgentSettingsProvider>(sp =>
        {
            // Built on first resolution from the IOptions snapshot, so settings are copied once;
            // later configuration reloads do not reach this provider.
            var settings = new AgentSettingsProvider();
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value;
            settings.Initialise(opts);
            return settings;
        });

        // ── mTLS certificate provider ─────────────────────────────────────────
        // Used by the mTLS handlers below.
        builder.Services.AddSingleton<MtlsCertificateProvider>();

        // ── Re-key signal ─────────────────────────────────────────────────────
        builder.Services.AddSingleton<MtlsRekeySignal>();

        // ── State stores ──────────────────────────────────────────────────────
        builder.Services.AddSingleton<IDeviceIdStore, FileDeviceIdStore>();
        // The enrolment and deployment state stores are file-backed singletons, shared by every
        // worker that resolves them.
        builder.Services.AddSingleton<IEnrollmentStateStore, FileEnrollmentStateStore>();
        builder.Services.AddSingleton<IDeploymentStateStore, FileDeploymentStateStore>();

        // ── Crypto ────────────────────────────────────────────────────────────
        builder.Services.AddSingleton<IKeyGenerator, BouncyCastleKeyGenerator>();
        builder.Services.AddSingleton<IPfxBuilder, BouncyCastlePfxBuilder>();
        // Private keys are protected through the macOS Keychain, while key generation and PFX
        // building use BouncyCastle.
        builder.Services.AddSingleton<IKeyProtector, KeychainKeyProtector>();

        // ── Deployment ────────────────────────────────────────────────────────
        builder.Services.AddSingleton<ICertificateStore, KeychainCertificateStore>();
        // IPrivateKeyAclManager and IActiveCertificateHook resolve to no-op implementations on
        // this platform.
        builder.Services.AddSingleton<IPrivateKeyAclManager, NoOpPrivateKeyAclManager>();

        // ── Platform hooks ────────────────────────────────────────────────────
        builder.Services.AddSingleton<IServiceController, LaunchdServiceController>();
        builder.Services.AddSingleton<IActiveCertificateHook, NoOpActiveCertificateHook>();

        // ── Client certificate factory ────────────────────────────────────────
        builder.Services.AddSingleton<IClientCertificateFactory, MacClientCertificateFactory>();

        // ── Identity file permissions ─────────────────────────────────────────
        builder.Services.AddSingleton<IIdentityFilePermissions, MacIdentityFilePermissions>();

        // ── Enrolment token scrubber ──────────────────────────────────────────
        // Works on appsettings.Production.json in the content root.
        builder.Services.AddSingleton<IEnrolmentTokenScrubber>(sp =>
            new JsonConfigEnrolmentTokenScrubber(
                Path.Combine(builder.Environment.ContentRootPath, "appsettings.Production.json"),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<JsonConfigEnrolmentTokenScrubber>>()));

        // ── HTTP clients ──────────────────────────────────────────────────────
        // "AgentBootstrap": default credentials, no client certificate.
        builder.Services
            .AddHttpClient("AgentBootstrap", (sp, client) =>
            {
                // Bootstrap targets the agent port (BuildAgentBaseUrl) and presents no client
                // certificate.
                var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server;
                client.BaseAddress = new Uri(BuildAgentBaseUrl(opts));
                // A configured 0 or negative timeout becomes 1 s. The retry policy added below
                // sits inside this HttpClient: up to 3 retries on 5xx, 408 or
                // HttpRequestException, waiting 2, 4 and 8 s (2^attempt). Those 14 s of waits
                // count against this one Timeout.
                client.Timeout = TimeSpan.FromSeconds(Math.Max(1, opts.RequestTimeoutSeconds));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Syvanex TeldaBex-Agent/macOS");
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var opts   = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server;
                // All three clients log certificate decisions under this one logger category.
                var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Syvanex.TeldaBex.Agent.ServerCertValidation");
                // DefaultCredentials answers the server's authentication challenges. Only TLS 1.2
                // and 1.3 are allowed. Because the callback ignores the platform's policy-error
                // argument, whether the server is accepted depends solely on ValidateServerCert.
                return new SocketsHttpHandler
                {
                    Credentials = CredentialCache.DefaultCredentials,
                    SslOptions = new SslClientAuthenticationOptions
                    {
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        RemoteCertificateValidationCallback = (_, serverCert, _, _) =>
                            ValidateServerCert(serverCert, opts, logger),
                    },
                };
            })
            .AddPolicyHandler(GetRetryPolicy());

        // "AgentAuth": mTLS-based services — the issued client cert IS the auth credential.
        builder.Services
            .AddHttpClient("AgentAuth", (sp, client) =>
            {
                var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server;
                // Uses the auth port when AgentAuthPort is set; otherwise this resolves to the
                // same URL as the bootstrap client.
                client.BaseAddress = new Uri(BuildAuthBaseUrl(opts));
                client.Timeout = TimeSpan.FromSeconds(Math.Max(1, opts.RequestTimeoutSeconds));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Syvanex TeldaBex-Agent/macOS");
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var certProvider = sp.GetRequiredService<MtlsCertificateProvider>();
                var opts         = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server;
                var logger       = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Syvanex.TeldaBex.Agent.ServerCertValidation");
                var clientCerts  = new X509CertificateCollection();
                // The provider is handed the same collection that becomes ClientCertificates
                // below.
                certProvider.AttachToHandler(clientCerts);
                // LocalCertificateSelectionCallback runs at each TLS handshake and offers whatever
                // TryGetCertificate returns at that moment. A certificate the provider gains after
                // startup is therefore used on new connections without rebuilding the handler.
                return new SocketsHttpHandler
                {
                    Credentials = CredentialCache.DefaultCredentials,
                    SslOptions = new SslClientAuthenticationOptions
                    {
                        ClientCertificates = clientCerts,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        RemoteCertificateValidationCallback = (_, serverCert, _, _) =>
                            ValidateServerCert(serverCert, opts, logger),
                        LocalCertificateSelectionCallback = (_, _, _, _, _) =>
                            certProvider.TryGetCertificate(),
                    },
                };
            })
            .AddPolicyHandler(GetRetryPolicy());

        // "AgentUserRelay": the user-agent relay endpoints, which also gate on
        // the client cert. The handler gets PooledConnectionLifetime = TimeSpan.Zero,
        // so pooled connections are not reused.
        builder.Services
            .AddHttpClient("AgentUserRelay", (sp, client) =>
            {
                var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server;
                // Same auth base URL as AgentAuth. Unlike the other two handlers, this one sets no
                // Credentials, so it answers no authentication challenge with the daemon's default
                // credentials.
                client.BaseAddress = new Uri(BuildAuthBaseUrl(opts));
                client.Timeout = TimeSpan.FromSeconds(Math.Max(1, opts.RequestTimeoutSeconds));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Syvanex TeldaBex-Agent/macOS");
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var certProvider = sp.GetRequiredService<MtlsCertificateProvider>();
                var opts         = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server;
                var logger       = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Syvanex.TeldaBex.Agent.ServerCertValidation");
                var clientCerts  = new X509CertificateCollection();
                certProvider.AttachToHandler(clientCerts);
                return new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.Zero,
                    SslOptions = new SslClientAuthenticationOptions
                    {
                        ClientCertificates = clientCerts,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        RemoteCertificateValidationCallback = (_, serverCert, _, _) =>
                            ValidateServerCert(serverCert, opts, logger),
                        LocalCertificateSelectionCallback = (_, _, _, _, _) =>
                            certProvider.TryGetCertificate(),
                    },
                };
            })
            .AddPolicyHandler(GetRetryPolicy());

        // ── TeldaBex client ────────────────────────────────────────────────────
        builder.Services.AddSingleton<ITeldaBexClient, TeldaBexClient>();

        // ── Machine Kerberos ticket ───────────────────────────────────────────
        builder.Services.AddSingleton<IMachineKerberos, MacMachineKerberos>();

        // ── User-agent relay ──────────────────────────────────────────────────
        // TeldaBex:Relay:Enabled=false leaves the relay unregistered.
        var relayEnabled = builder.Configuration.GetValue<bool?>("TeldaBex:Relay:Enabled") ?? true;
        // GetValue<bool?> is null when the key is absent, which counts as enabled; only an
        // explicit false leaves the relay out.
        if (relayEnabled)
        {
            // Falls back to the default Unix socket path when TeldaBex:Relay:SocketPath is unset.
            var relaySocket = builder.Configuration.GetValue<string>("TeldaBex:Relay:SocketPath")
                              ?? "/var/run/teldabex-useragent-relay.sock";
            // Registered as a method group; CreateRelayUserAgentClient runs once, on first
            // resolution.
            builder.Services.AddSingleton<IUserAgentClient>(CreateRelayUserAgentClient);
            builder.Services.AddSingleton(sp => new RelayNegotiateTarget(
                "HTTP/" + new Uri(BuildAuthBaseUrl(
                    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.Server)).Host));
            // GetService returns null only if UserReenrollBroadcast were unregistered. It is
            // registered with the hosted workers, and because factories run lazily at resolution,
            // the order of these registrations does not matter.
            builder.Services.AddSingleton(sp => new RelayDispatcher(
                sp.GetRequiredService<IUserAgentClient>(),
                sp.GetRequiredService<ILogger<RelayDispatcher>>(),
                sp.GetService<UserReenrollBroadcast>(),
                sp.GetRequiredService<RelayNegotiateTarget>().Spn));
            // Added before the AddHostedService workers, so the host starts the relay service
            // first; hosted services are started in registration order.
            builder.Services.AddSingleton<IHostedService>(sp => new UserAgentRelayService(
                sp.GetRequiredService<RelayDispatcher>(),
                sp.GetRequiredService<IProcessRunner>(),
                relaySocket,
                sp.GetRequiredService<ILogger<UserAgentRelayService>>()));
        }

        // ── Hosted workers ────────────────────────────────────────────────────
        builder.Services.AddHostedService<BootstrapWorker>();
        // One instance shared by every component that resolves it, including RelayDispatcher when
        // the relay is enabled.
        builder.Services.AddSingleton<UserReenrollBroadcast>();
        // These workers start in the listed order: bootstrap, heartbeat, enrolment, renewal, mTLS
        // renewal, then deployment.
        builder.Services.AddHostedService<HeartbeatWorker>();
        builder.Services.AddHostedService<EnrollmentWorker>();
        builder.Services.AddHostedService<RenewalWorker>();
        builder.Services.AddHostedService<MtlsRenewalWorker>();
        builder.Services.AddHostedService<DeploymentWorker>();

        // ── macOS profile management ─────────────────────────────────────────
        // Profile options come from TeldaBex:MacProfile; profiles and the per-device
        // Wi-Fi identity are handled by their own workers.
        builder.Services.AddOptions<MacProfileOptions>()
            .Bind(builder.Configuration.GetSection("TeldaBex:MacProfile"));
        // Profile prompt state gets its own file store, separate from the agent's enrolment and
        // deployment state.
        builder.Services.AddSingleton<IMacProfileStateStore, FileMacProfileStateStore>();
        builder.Services.AddHostedService<MacProfileWorker>();
        builder.Services.AddHostedService<MacWifiIdentityWorker>();

        // ValidateOnStart runs when the host starts, not at Build. A blank Server:BaseUrl
        // therefore surfaces as an OptionsValidationException from RunAsync.
        var host = builder.Build();
        try
        {
            await host.RunAsync();
        }
        finally
        {
            // Runs whether RunAsync returns normally or throws, so singletons and hosted services
            // are disposed on every exit path.
            host.Dispose();
        }
    }

    // --- Relay user-agent client wiring ---
    internal static IUserAgentClient CreateRelayUserAgentClient(IServiceProvider sp)
    {
        // The singleton keeps this one HttpClient, carrying the AgentUserRelay base URL, timeout,
        // mTLS handler and retry policy, for the life of the process, and wraps it in a
        // UserAgentClient.
        var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("AgentUserRelay");
        return new UserAgentClient(
            httpClient,
            sp.GetRequiredService<ILogger<UserAgentClient>>());
    }

    // ── Resilience -----------------------------------------------------------

    private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy()
        => HttpPolicyExtensions.HandleTransientHttpError()
            .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)));

    /// <summary>Reset-identity exit code: 0 success, 1 partial failure.</summary>
    private static int ResetIdentity()
    {
        // Prints the target directory before the root check, so even a refused run shows what it
        // would have cleared.
        Console.WriteLine("Syvanex TeldaBex agent identity reset — target: /Library/Application Support/Syvanex/TeldaBex/Agent");

        // The state directory and the System keychain entry are both root-owned.
        if (Environment.GetEnvironmentVariable("USER") != "root" &&
            !string.Equals(Environment.UserName, "root", StringComparison.Ordinal))
        {
            // Reached only when neither USER nor Environment.UserName is root. It returns 1 before
            // touching any file or the keychain.
            Console.Error.WriteLine("This must run as root (use sudo) — the state directory and the System keychain are root-owned.");
            return 1;
        }

        const string StateDir = "/Library/Application Support/Syvanex/TeldaBex/Agent";
        var failures = 0;
        // A missing directory is not a failure: nothing is deleted, but the keychain master key is
        // still attempted below.
        if (!Directory.Exists(StateDir))
        {
            Console.WriteLine("No agent state directory found; this Mac has no identity yet.");
            // still fall through: the keychain master key may linger from a manual delete
        }
        else
        {
            // Only top-level files are handled here. Each deletion is independent, so one locked
            // file is counted and reported while the rest are still removed.
            foreach (var file in Directory.EnumerateFiles(StateDir))
            {
                try { File.Delete(file); Console.WriteLine("  removed " + Path.GetFileName(file)); }
                catch (Exception ex) { failures++; Console.Error.WriteLine("  FAILED " + Path.GetFileName(file) + ": " + ex.Message); }
            }

            // Every subdirectory except the logs directory.
            foreach (var dir in Directory.EnumerateDirectories(StateDir))
            {
                // The name check ignores case, so "logs", "Logs" and "LOGS" are all kept.
                if (string.Equals(Path.GetFileName(dir), "logs", StringComparison.OrdinalIgnoreCase)) continue;
                // Recursive delete removes the subdirectory and everything under it; a failure
                // part-way is counted once for that directory.
                try { Directory.Delete(dir, recursive: true); Console.WriteLine("  removed " + Path.GetFileName(dir) + "/"); }
                catch (Exception ex) { failures++; Console.Error.WriteLine("  FAILED " + Path.GetFileName(dir) + "/: " + ex.Message); }
            }
        }

        // A master key that can't be removed is only reported, not counted as a failure.
        if (TryDeleteKeyProtectorMasterKey(out var detail))
            Console.WriteLine("  removed key-protector master key from the System keychain");
        else
            Console.WriteLine("  key-protector master key not removed (" + detail + ")");

        // Only file and directory deletions affect the result; an unremoved master key still
        // allows exit code 0.
        if (failures == 0)
            Console.WriteLine("Agent identity cleared. The agent will re-bootstrap on next daemon start.");
        else
            Console.Error.WriteLine($"Completed with {failures} error(s). Stop the daemon "
                + "(sudo launchctl bootout system/com.syvanex.teldabex.agent) and retry.");
        return failures > 0 ? 1 : 0;
    }

    /// <summary>
    /// Removes the <c>teldabex-key-protector</c> master key from the System keychain via the
    /// <c>security</c> tool. Returns false when the item is absent or the tool fails.
    /// </summary>
    private static bool TryDeleteKeyProtectorMasterKey(out string detail)
    {
        try
        {
            // Launching the tool directly rather than through a shell passes each argument as one
            // argv entry, with no quoting.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "/usr/bin/security",   // absolute path: fixed argv, no shell, no PATH lookup
                ArgumentList =
                {
                    "delete-generic-password", "-a", "teldabex-agent", "-s", "teldabex-key-protector",
                    "/Library/Keychains/System.keychain",
                },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Process.Start can return null when no new process was started; that is reported as a
            // launch failure.
            if (proc is null) { detail = "could not launch /usr/bin/security"; return false; }
            // Both redirected streams are read to the end before WaitForExit, so ExitCode is read
            // only after the tool has finished writing.
            var err = proc.StandardError.ReadToEnd().Trim();
            proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // On exit code 0 the detail is empty. On a non-zero code it is the tool's stderr, or
            // "not present" when stderr is blank.
            detail = proc.ExitCode == 0 ? string.Empty : (string.IsNullOrWhiteSpace(err) ? "not present" : err);
            return proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Any launch or I/O exception is reported by message and counts as not removed.
            detail = ex.Message;
            return false;
        }
    }

    // ── URL helpers ---------------------------------------------------------

    private static string BuildAgentBaseUrl(ServerOptions opts)
    {
        if (opts.AgentPort <= 0) return opts.BaseUrl.EndsWith('/') ? opts.BaseUrl : opts.BaseUrl + "/";
        var ub = new UriBuilder(new Uri(opts.BaseUrl.EndsWith('/') ? opts.BaseUrl : opts.BaseUrl + "/"))
        {
            Port = opts.AgentPort,
        };
        return ub.Uri.ToString();
    }

    private static string BuildAuthBaseUrl(ServerOptions opts)
    {
        // With no auth port, this returns the bootstrap URL, which still applies AgentPort if that
        // is set.
        if (opts.AgentAuthPort <= 0) return BuildAgentBaseUrl(opts);
        var ub = new UriBuilder(new Uri(opts.BaseUrl.EndsWith('/') ? opts.BaseUrl : opts.BaseUrl + "/"))
        {
            Port = opts.AgentAuthPort,
        };
        return ub.Uri.ToString();
    }

    // ── TLS helpers ---------------------------------------------------------

    private static bool ValidateServerCert(
        X509Certificate? serverCert,
        ServerOptions opts,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // The PEM file is re-read on every handshake, so a newly pinned CA takes effect on the
        // next connection without a restart. Null means nothing is pinned yet; an empty collection
        // means the file exists but is unusable.
        var caCerts = TryLoadPinnedCaCerts(opts, logger);
        if (caCerts is null)
        {
            // While no CA file exists, any server certificate is accepted, including a missing
            // one.
            logger.LogDebug("Agent Identity CA not yet pinned; accepting server cert for bootstrap (TOFU).");
            return true;
        }
        if (caCerts.Count == 0)
        {
            // A pinned file that failed to load or held no certificates rejects every server
            // rather than falling back to bootstrap trust.
            logger.LogWarning("Pinned Agent Identity CA file could not be used; rejecting server cert.");
            return false;
        }

        if (serverCert is null)
        {
            logger.LogWarning("No server certificate presented; rejecting.");
            return false;
        }

        // Chain against ANY pinned generation: server leaves minted under a previous
        // CA generation are accepted as long as one pinned CA signed them.
        try
        {
            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            var serverBc = parser.ReadCertificate(serverCert.Export(X509ContentType.Cert));
            // Validity is checked 10 minutes ahead. For example, a certificate with NotAfter 12:05
            // is rejected at 12:00, because 12:10 is outside its range, while one whose NotBefore
            // is up to 10 minutes away is accepted.
            serverBc.CheckValidity(DateTime.UtcNow.AddMinutes(10));
            var matched = false;
            // Verify throws when the signature does not match; the first pinned CA whose public
            // key verifies the leaf ends the search.
            foreach (var ca in caCerts)
            {
                try
                {
                    var caBc = parser.ReadCertificate(ca.RawData);
                    serverBc.Verify(caBc.GetPublicKey());
                    matched = true;
                    break;
                }
                catch { /* this generation didn't sign it — try the next pinned one */ }
            }
            if (!matched)
            {
                logger.LogWarning("Server cert is not signed by any pinned Agent Identity CA generation ({Count} pinned).", caCerts.Count);
                return false;
            }

            // Bind the leaf to the configured server FQDN (skipped when unset).
            if (!string.IsNullOrWhiteSpace(opts.ExpectedServerFqdn))
            {
                // Loaded as an X509Certificate2 so MatchesHostname can check the leaf's names
                // against the configured FQDN.
                using var x509 = X509CertificateLoader.LoadCertificate(serverCert.Export(X509ContentType.Cert));
                if (!x509.MatchesHostname(opts.ExpectedServerFqdn))
                {
                    logger.LogWarning("Server certificate does not present the expected FQDN '{Fqdn}'; rejecting.", opts.ExpectedServerFqdn);
                    return false;
                }
            }
            return true; // signed by a pinned CA, still valid, and (if configured) matching hostname
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Server cert validation against pinned Agent Identity CA failed.");
            return false;
        }
        finally
        {
            // Each validation loads fresh CA objects, so they are disposed here after every check
            // that reaches the try block.
            foreach (var ca in caCerts) ca.Dispose();
        }
    }

    private static X509Certificate2Collection? TryLoadPinnedCaCerts(
        ServerOptions opts,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            // Relative paths are resolved against the common application data folder.
            var caCertPath = opts.AgentIdentityCaCertPath;
            // A rooted path is used as given; a relative one is placed under the common
            // application data folder.
            if (!Path.IsPathRooted(caCertPath))
                caCertPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), caCertPath);
            if (!File.Exists(caCertPath))
            {
                logger.LogDebug("Agent Identity CA cert not found at '{Path}'; will accept any server cert for bootstrap.", caCertPath);
                // Null signals bootstrap mode to ValidateServerCert, which then accepts the
                // server.
                return null;
            }
            var pem = File.ReadAllText(caCertPath);
            var certs = new X509Certificate2Collection();
            // ImportFromPem adds only certificate blocks. A file with none leaves the collection
            // empty, and the server is then rejected.
            certs.ImportFromPem(pem);
            return certs;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to load Agent Identity CA cert; server certs will be rejected.");
            // A read or parse error returns an empty collection rather than null, so a damaged pin
            // file rejects servers instead of reopening bootstrap trust.
            return new X509Certificate2Collection();
        }
    }
}
