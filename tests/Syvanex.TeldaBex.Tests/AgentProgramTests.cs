/*
 * Checks that each agent program's Main registers the hosted workers it needs, and that the Mac
 * keychain store, key protector and Wi-Fi identity worker work against macOS tools run from
 * scripts under stubs/macos. HostCapture listens to the hosting DiagnosticListener and lets each
 * Main build its host. It then throws out of Main, so the test can resolve services from that host
 * without ever running it. MacStandIns gives each test a fresh temporary root and publishes it in
 * the process-wide MACOS_ROOT variable. It also reroutes program launches to stub scripts that
 * have the same file name.
 */
extern alias mac;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;
using Syvanex.TeldaBex.Agent.Core.Workers;
using mac::Syvanex.TeldaBex.Agent.Mac.Crypto;
using mac::Syvanex.TeldaBex.Agent.Mac.Deployment;
using mac::Syvanex.TeldaBex.Agent.Mac.Profiles;
using mac::Syvanex.TeldaBex.Agent.Mac.Relay;
using Syvanex.TeldaBex.Agent.Windows.Relay;

namespace Syvanex.TeldaBex.Tests;

/// <summary>
/// Sharing this collection keeps these tests from running in parallel with the other MacStandIns
/// users, because MACOS_ROOT is a single process-wide environment variable.
/// </summary>
[Collection("MacStandIns")]
public class AgentProgramTests : IDisposable
{
    // Log folders the programs create (the Mac one under /Library, the Windows ones under the
    // application-data folders) are removed again.
    private readonly string[] _newDirs = new[]
    {
        "/Library",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Syvanex"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvanex"),
    }.Where(d => !Directory.Exists(d)).ToArray();

    /// <summary>
    /// xUnit builds a new instance per test, so _newDirs holds only the folders that were absent
    /// when this test started. Folders a program creates during the test are deleted, and folders
    /// that already existed are left alone.
    /// </summary>
    public void Dispose()
    {
        // Filtering again with Directory.Exists skips listed folders the test never created, which
        // Directory.Delete would reject with an exception.
        foreach (var dir in _newDirs.Where(Directory.Exists)) Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Hosted services every full agent program is expected to register; the Mac and Windows tests
    /// add their own platform workers on top of these.
    /// </summary>
    private static readonly Type[] CoreWorkers =
    [
        typeof(BootstrapWorker), typeof(HeartbeatWorker), typeof(EnrollmentWorker),
        typeof(RenewalWorker), typeof(MtlsRenewalWorker), typeof(DeploymentWorker),
    ];

    /// <summary>
    /// A single argument in the --key=value form handed to each Main, setting the
    /// TeldaBex:Server:BaseUrl configuration key.
    /// </summary>
    private static readonly string[] Server = ["--TeldaBex:Server:BaseUrl=https://127.0.0.1:5010/"];

    [Fact]
    public async Task MacAgentProgramResolvesEveryWorker()
    {
        // Main runs only until its host is built. Resolving IHostedService from that host then
        // constructs each worker, so a missing dependency registration fails the test here.
        using var host = await HostCapture.FromMainAsync(() => mac::Syvanex.TeldaBex.Agent.Mac.Program.Main(Server));
        var workers = host.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToHashSet();
        // Superset passes when every expected type is among the registered ones, so further hosted
        // services in the program do not fail it.
        Assert.Superset(CoreWorkers.Concat([typeof(MacProfileWorker), typeof(MacWifiIdentityWorker), typeof(UserAgentRelayService)]).ToHashSet(), workers);
    }

    [Fact]
    public async Task WindowsAgentProgramResolvesEveryWorker()
    {
        // Agent.Windows resolves relative to the Syvanex.TeldaBex namespace, unlike the Mac
        // program, which is reached through the mac extern alias.
        using var host = await HostCapture.FromMainAsync(() => Agent.Windows.Program.Main(Server));
        var workers = host.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToHashSet();
        Assert.Superset(CoreWorkers.Append(typeof(NamedPipeRelayService)).ToHashSet(), workers);
    }

    [Fact]
    public async Task WindowsUserAgentProgramResolvesEveryWorker()
    {
        using var host = await HostCapture.FromMainAsync(() => UserAgent.Windows.Program.Main(Server));
        var workers = host.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToHashSet();
        // The user agent is checked only for its four user-scope workers, not for CoreWorkers.
        Assert.Superset(new HashSet<Type> { typeof(UserHeartbeatWorker), typeof(UserEnrollmentWorker), typeof(UserRenewalWorker), typeof(UserDeploymentWorker) }, workers);
    }

    [Fact]
    public void MacKeychainStoreInstallsAndRemovesThroughTheSecurityStandIn()
    {
        // Constructing MacStandIns points MACOS_ROOT at a fresh temporary folder. The store
        // receives it as its IProcessRunner, so keychain commands run as stub scripts over that
        // folder.
        using var mac = new MacStandIns();
        var store = new KeychainCertificateStore(mac, NullLogger<KeychainCertificateStore>.Instance);
        var (cert, pfx) = Identity();

        // "pw" is the password Identity puts on the PFX. The install leaves a PEM key file named
        // by the thumbprint under the keys folder of the System.keychain path.
        store.Install(pfx, "pw", exportable: false);
        Assert.True(store.Contains(cert.Thumbprint));
        Assert.True(File.Exists(mac.Keychain("keys", cert.Thumbprint + ".pem")));
        // A PFX password that does not match surfaces as InvalidOperationException from Install.
        Assert.Throws<InvalidOperationException>(() => store.Install(pfx, "wrong", exportable: false));

        store.Uninstall(cert.Thumbprint);
        Assert.False(store.Contains(cert.Thumbprint));

        // A root is reported as new only the first time.
        Assert.True(store.InstallCaCertificate(cert, asRoot: true));
        Assert.False(store.InstallCaCertificate(cert, asRoot: true));
    }

    [Fact]
    public async Task MacWifiIdentityWorkerBindsTheMachineCertificateToTheAnnouncedSsid()
    {
        using var mac = new MacStandIns();
        var (cert, pfx) = Identity();
        new KeychainCertificateStore(mac, NullLogger<KeychainCertificateStore>.Instance).Install(pfx, "pw", exportable: false);
        var certPath = mac.File("enrolled.cert.pem", cert.ExportCertificatePem());
        // The state file path lies inside the temporary root, and WriteAsync then records in it an
        // Issued state pointing at the certificate PEM at certPath.
        var enrollment = new FileEnrollmentStateStore(
            Options.Create(new AgentOptions { Enrollment = { StateFilePath = mac.File("enrollment.json", "") } }),
            NullLogger<FileEnrollmentStateStore>.Instance);
        await enrollment.WriteAsync(new EnrollmentState { Lifecycle = EnrollmentLifecycle.Issued, CertFilePath = certPath });
        var settings = new AgentSettingsProvider();
        // "Corp WiFi", the announcement's display name, is what PreferenceName turns into the
        // preference file checked below.
        settings.Apply(new AgentSettingsPayload { MacProfile = new MacProfileAnnouncement("com.corp.wifi", "U1", "Corp WiFi") });

        // A single TickAsync call runs one pass of the worker directly, without a host.
        await new MacWifiIdentityWorker(settings, enrollment, mac, Options.Create(new MacProfileOptions()),
            NullLogger<MacWifiIdentityWorker>.Instance).TickAsync(default);

        // The preference entry must hold the thumbprint of the certificate installed above; Trim
        // removes surrounding whitespace such as a trailing newline.
        Assert.Equal(cert.Thumbprint, File.ReadAllText(mac.Keychain("prefs", MacWifiIdentityWorker.PreferenceName("Corp WiFi"))).Trim());
    }

    private static (X509Certificate2 Cert, byte[] Pfx) Identity()
    {
        using var rsa = RSA.Create(2048);
        // Valid from one day back to thirty days ahead, so the certificate is already valid when
        // the test runs.
        var cert = new CertificateRequest("CN=mac01.corp.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // The PFX is built from the PEM certificate and the PKCS#8 private key under password
        // "pw", before the using statement disposes the RSA key.
        return (cert, new BouncyCastlePfxBuilder().Build(cert.ExportCertificatePem(), rsa.ExportPkcs8PrivateKeyPem(), "pw"));
    }

    [Fact]
    public void MacKeyProtectorKeepsItsMasterKeyInTheSystemKeychain()
    {
        using var mac = new MacStandIns();
        var blob = new KeychainKeyProtector(mac, NullLogger<KeychainKeyProtector>.Instance).Protect([1, 2, 3]);

        // A new instance (the next agent start) finds the key again through find-generic-password.
        Assert.Equal([1, 2, 3], new KeychainKeyProtector(mac, NullLogger<KeychainKeyProtector>.Instance).Unprotect(blob));
        // The master key entry must exist as a file under the generic folder of the
        // System.keychain path in the temporary root.
        Assert.True(File.Exists(mac.Keychain("generic", "teldabex-key-protector@teldabex-agent")));
    }

    /// <summary>Runs the macOS programs the agent names by absolute path from stubs/macos, over a temporary Mac disk.</summary>
    internal sealed class MacStandIns : IProcessRunner, IDisposable
    {
        /// <summary>
        /// Found once per process by walking up from the test output folder until a stubs/macos
        /// folder appears.
        /// </summary>
        private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
        /// <summary>
        /// Each instance gets its own temporary root, so tests never see each other's keychain
        /// files.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("mac-").FullName;
        private readonly ProcessRunner _inner = new();

        /// <summary>
        /// The variable is process-wide and Dispose does not clear it; the next instance overwrites
        /// it.
        /// </summary>
        public MacStandIns() => Environment.SetEnvironmentVariable("MACOS_ROOT", _root);

        public string File(string name, string content)
        {
            System.IO.File.WriteAllText(Path.Combine(_root, name), content);
            return Path.Combine(_root, name);
        }

        /// <summary>
        /// Builds paths such as root/Library/Keychains/System.keychain/keys/&lt;thumbprint&gt;.pem
        /// from the given parts.
        /// </summary>
        public string Keychain(params string[] parts) =>
            Path.Combine([_root, "Library", "Keychains", "System.keychain", .. parts]);

        /// <summary>
        /// Only the file name of the requested program is compared. For /any/dir/tool, a
        /// stubs/macos/tool script runs instead if it exists; otherwise the original path runs
        /// through the real ProcessRunner. Arguments, stdin and cancellation pass through
        /// unchanged.
        /// </summary>
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> args, string? stdin = null, CancellationToken ct = default) =>
            _inner.RunAsync(System.IO.File.Exists(Path.Combine(Stubs, Path.GetFileName(fileName))) ? Path.Combine(Stubs, Path.GetFileName(fileName)) : fileName, args, stdin, ct);

        public void Dispose() => Directory.Delete(_root, recursive: true);

        private static string FindStubs(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs", "macos")) ? Path.Combine(dir, "stubs", "macos") : FindStubs(Path.GetDirectoryName(dir)!);
    }

    /// <summary>
    /// Catches the host a Program's Main builds (the "HostBuilt" hosting event) and stops Main
    /// there, so the program's own DI is inspected without running it.
    /// </summary>
    internal sealed class HostCapture : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        /// <summary>
        /// AsyncLocal ties the capture to the async flow that called FromMainAsync. Hosts built at
        /// the same time by other tests raise the same global events, but Active.Value differs in
        /// their flow, so they are ignored.
        /// </summary>
        private static readonly AsyncLocal<HostCapture?> Active = new();
        private IHost? _host;
        private Action<IServiceCollection>? _configure;

        /// <param name="configure">Runs on the program's services just before its host is built (e.g. the stand-ins).</param>
        public static async Task<IHost> FromMainAsync(Func<Task> main, Action<IServiceCollection>? configure = null)
        {
            var capture = new HostCapture { _configure = configure };
            Active.Value = capture;
            // The subscription lasts only while Main runs. Main must end with
            // OperationCanceledException, which OnNext throws at HostBuilt; any other outcome
            // fails the test.
            using (DiagnosticListener.AllListeners.Subscribe(capture))
                await Assert.ThrowsAsync<OperationCanceledException>(main);
            // OnNext sets _host just before its throw, so it is non-null whenever that throw is
            // what ended Main.
            return capture._host!;
        }

        public void OnNext(DiagnosticListener listener)
        {
            // DiagnosticListener.AllListeners reports both existing and later listeners; only the
            // hosting listener's events matter here.
            if (listener.Name == "Microsoft.Extensions.Hosting") listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            // HostBuilding hands over the IHostBuilder, so the optional configure callback adds
            // its services before Build runs.
            if (e.Key == "HostBuilding" && Active.Value == this && _configure is { } configure)
                ((IHostBuilder)e.Value!).ConfigureServices((_, s) => configure(s));
            // Only the first HostBuilt in this flow is captured.
            if (e.Key != "HostBuilt" || Active.Value != this || _host is not null) return;
            _host = (IHost)e.Value!;
            // DiagnosticListener calls observers synchronously, so this exception leaves Build
            // inside Main and stops the program before it runs its host.
            throw new OperationCanceledException("host captured");
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
