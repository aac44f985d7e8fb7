/*
 * Configures and runs the per-user agent host. It removes unprefixed environment-variable
 * configuration, sets up console and daily rolling file logging under the user's roaming
 * application data, and binds and validates the TeldaBex options. It then registers platform
 * services, shared crypto and state stores, the relay client and four hosted workers as
 * singletons. The workers get the certificate store, key protector, UPN provider and relay client
 * built here through dependency injection. One relay client instance is exposed under two
 * interfaces.
 */
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Serilog;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Kerberos;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;
using Syvanex.TeldaBex.Agent.Core.UserAgent.State;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;
using Syvanex.TeldaBex.UserAgent.Windows.Crypto;
using Syvanex.TeldaBex.UserAgent.Windows.Deployment;
using Syvanex.TeldaBex.UserAgent.Windows.Workers;

namespace Syvanex.TeldaBex.UserAgent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Program {
  public static async Task Main (string[] args) {
    // The environment filtering below must run before anything reads builder.Configuration, so
    // removed sources never contribute values.
    var builder = Host.CreateApplicationBuilder(args);

    // Drop environment-variable sources without a prefix so that
    // arbitrary env vars can't override configuration.
    foreach (var source in
      builder.Configuration.Sources.OfType<EnvironmentVariablesConfigurationSource>()
        .Where(s => string.IsNullOrEmpty(s.Prefix))
        .ToList()) {
      // ToList copies the matches first, because removing from Sources while enumerating it would
      // throw InvalidOperationException.
      builder.Configuration.Sources.Remove(source);
    }

    // Per-user log directory.
    var logDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "Syvanex", "TeldaBex", "UserAgent", "logs");
    // Ensures the folder exists before the file sink below writes to it; it does nothing if the
    // folder is already there.
    Directory.CreateDirectory(logDir);

    // Settings from configuration are applied first, then the console and file sinks are added in
    // code. The file sink inserts a date stamp after "useragent-", starts a new file each day or
    // at 1024*1024*1024 bytes (1 GiB), and keeps at most 30 files.
    builder.Services.AddSerilog((services, lc) => lc
      .ReadFrom.Configuration(builder.Configuration)
      .ReadFrom.Services(services)
      .Enrich.FromLogContext()
      .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
      .WriteTo.File(
        path: Path.Combine(logDir, "useragent-.log"),
        rollingInterval: RollingInterval.Day,
        fileSizeLimitBytes: 1024 * 1024 * 1024,
        retainedFileCountLimit: 30,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

    // --------------------------------------------------
    // Options
    builder.Services.AddOptions<UserAgentOptions>()
      .Bind(builder.Configuration.GetSection("TeldaBex"))
      .Validate(o => !string.IsNullOrWhiteSpace(o.Server.BaseUrl),
        "TeldaBex:Server:BaseUrl must be set.")
      .ValidateOnStart();

    // --------------------------------------------------
    // Windows-specific platform services
    builder.Services.AddSingleton<IKeyProtector, CurrentUserDpapiKeyProtector>();
    // Singletons, so the static AD cache inside WindowsUpnProvider and the store wrapper are
    // shared by all four workers.
    builder.Services.AddSingleton<IUpnProvider, WindowsUpnProvider>();
    builder.Services.AddSingleton<ICertificateStore, CurrentUserCertificateStore>();

    // --------------------------------------------------
    // Shared (UserAgent-flavoured) crypto + state
    builder.Services.AddSingleton<IKeyGenerator, BouncyCastleKeyGenerator>();
    builder.Services.AddSingleton<IPfxBuilder, BouncyCastlePfxBuilder>();
    builder.Services.AddSingleton<IUserEnrollmentStateStore, FileUserEnrollmentStateStore>();
    builder.Services.AddSingleton<IUserDeploymentStateStore, FileUserDeploymentStateStore>();
    builder.Services.AddSingleton<IDeviceIdLookup, MachineDeviceIdLookup>();

    // --------------------------------------------------
    // Kerberos + relay client + settings provider, all wired together
    builder.Services.AddSingleton<IUserKerberos, NegotiateUserKerberos>();

    // The options value is read once, when the provider is first resolved, so configuration
    // changes after that are not passed to Initialise.
    builder.Services.AddSingleton<IUserAgentSettingsProvider>(sp => {
      var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<UserAgentOptions>>().Value;
      var provider = new UserAgentSettingsProvider();
      provider.Initialise(opts);
      return provider;
    });

    builder.Services.AddSingleton<IUserAgentClient>(sp => {
      // Only the Server section is used here: the pipe name for the transport and the request
      // timeout in seconds.
      var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<UserAgentOptions>>().Value.Server;
      return new RelayUserAgentClient(
        new NamedPipeRelayTransport(options.RelayPipeName),
        options.RequestTimeoutSeconds,
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RelayUserAgentClient>>());
    });
    // Resolves the same singleton built above, so negotiate targets and relay calls share one
    // client. The cast only works while the factory above returns a RelayUserAgentClient, and
    // otherwise throws InvalidCastException when resolved.
    builder.Services.AddSingleton<INegotiateTargetSource>(sp => (RelayUserAgentClient)sp.GetRequiredService<IUserAgentClient>());

    // --------------------------------------------------
    // Hosted workers
    builder.Services.AddHostedService<UserHeartbeatWorker>();
    builder.Services.AddHostedService<UserEnrollmentWorker>();
    builder.Services.AddHostedService<UserRenewalWorker>();
    builder.Services.AddHostedService<UserDeploymentWorker>();

    // Disposing the host at the end of Main also disposes the singletons it created.
    using var host = builder.Build();
    // Starts the hosted workers in registration order, runs until shutdown is requested, and then
    // stops them.
    await host.RunAsync();
  }
}
