/*
 * Registers certificate deployment and agent push on one IServiceCollection: one executor per
 * target type (DeploymentService keys them by TargetType, so each type appears once), the
 * deployment, connectivity and discovery services, and the agent push transports. The host
 * supplies data protection and may register its own ILocalServerCertInstaller; without one, the
 * unsupported fallback answers. AutoAgentPushTransport is built by a factory because its first
 * argument is itself an IAgentPushTransport: the WMI/SMB transport the host passes in, used only on
 * Windows, or the unsupported transport everywhere else. It returns the same collection so calls
 * can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Syvanex.TeldaBex.Core.Services.AgentRollout;
using Syvanex.TeldaBex.Core.Services.Deployment.Executors;
using Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;
using Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

public static class DeploymentServiceExtensions
{
    public static IServiceCollection AddTeldaBexDeployment(
        this IServiceCollection services,
        Func<IServiceProvider, IAgentPushTransport>? wmiSmbTransport = null)
    {
        services.AddHttpClient();

        services.AddScoped<IDeploymentExecutor, IisExecutor>();
        services.AddScoped<IDeploymentExecutor, WindowsCertStoreExecutor>();
        services.AddScoped<IDeploymentExecutor, LinuxFileExecutor>();
        services.AddScoped<IDeploymentExecutor, SshCommandExecutor>();
        services.AddScoped<IDeploymentExecutor, PowerShellExecutor>();
        services.AddScoped<IDeploymentExecutor, WebhookExecutor>();
        services.AddScoped<IDeploymentExecutor, AdfsExecutor>();
        services.AddScoped<IDeploymentExecutor, AdfsWebProxyExecutor>();
        services.AddScoped<IDeploymentExecutor, RdWebAccessExecutor>();
        services.AddScoped<IDeploymentExecutor, RdGatewayExecutor>();
        services.AddScoped<IDeploymentExecutor, RdConnectionBrokerExecutor>();
        services.AddScoped<IDeploymentExecutor, FortinetExecutor>();
        services.AddScoped<IDeploymentExecutor, KempLoadMasterExecutor>();
        services.AddScoped<IDeploymentExecutor, SyvanexAutologonManagerExecutor>();
        services.AddScoped<IDeploymentExecutor, SqlServerExecutor>();
        services.AddScoped<IDeploymentExecutor, TeldaBexServerExecutor>();
        services.AddScoped<IDeploymentExecutor, IvantiConnectSecureExecutor>();
        services.AddScoped<IDeploymentExecutor, RdSessionHostExecutor>();
        services.AddScoped<IDeploymentExecutor, FortiGateFirewallExecutor>();
        services.AddScoped<IDeploymentExecutor, FortiAdcExecutor>();
        services.AddScoped<IDeploymentExecutor, SophosFirewallExecutor>();
        services.AddScoped<IDeploymentExecutor, SplunkServerExecutor>();

        services.TryAddSingleton<ILocalServerCertInstaller, UnsupportedLocalServerCertInstaller>();
        services.AddScoped<IDeploymentService, DeploymentService>();
        services.AddScoped<IDeploymentConnectivityService, DeploymentConnectivityService>();
        services.AddScoped<IFortinetDiscoveryService, FortinetDiscoveryService>();
        services.AddScoped<IFortiGateDiscoveryService, FortiGateDiscoveryService>();
        services.AddScoped<IFortiAdcDiscoveryService, FortiAdcDiscoveryService>();
        services.AddScoped<IKempDiscoveryService, KempDiscoveryService>();
        services.AddScoped<IIvantiDiscoveryService, IvantiDiscoveryService>();

        services.AddSingleton<IPushPortProbe, TcpPushPortProbe>();
        services.AddSingleton<IRemoteScriptRunner, WinRmScriptRunner>();
        services.AddSingleton<WinRmAgentPushTransport>();
        services.AddSingleton<IAgentPushTransport>(sp => new AutoAgentPushTransport(
            OperatingSystem.IsWindows() && wmiSmbTransport is not null
                ? wmiSmbTransport(sp)
                : new UnsupportedAgentPushTransport(),
            sp.GetRequiredService<WinRmAgentPushTransport>(),
            sp.GetRequiredService<IPushPortProbe>()));

        return services;
    }
}
