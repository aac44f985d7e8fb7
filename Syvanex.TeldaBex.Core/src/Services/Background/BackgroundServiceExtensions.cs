/*
 * Registers every scheduled background job on one IServiceCollection: each job's options class is
 * bound to its own configuration section, and the job is added as a hosted service. It also sets
 * up notification delivery, with a scoped mail sender factory and a typed webhook HttpClient. The
 * syslog forwarder is a single instance that serves as both ISyslogForwarder and a hosted service.
 * Call this once at startup with the application configuration. It returns the same collection so
 * calls can be chained.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services.Notifications;
using Syvanex.TeldaBex.Core.Services.Syslog;

namespace Syvanex.TeldaBex.Core.Services.Background;

public static class BackgroundServiceExtensions
{
    public static IServiceCollection AddTeldaBexBackgroundServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Each job's options are bound to its section, so its IOptions reads those values. If a
        // section is missing, the options keep their property defaults.
        services.Configure<HeartbeatMonitorOptions>(
            configuration.GetSection(HeartbeatMonitorOptions.SectionName));
        services.AddHostedService<HeartbeatMonitorService>();

        services.Configure<HeartbeatRetentionOptions>(
            configuration.GetSection(HeartbeatRetentionOptions.SectionName));
        services.AddHostedService<HeartbeatRetentionService>();

        services.Configure<PortalCsrExpiryOptions>(
            configuration.GetSection(PortalCsrExpiryOptions.SectionName));
        services.AddHostedService<PortalCsrExpiryService>();

        services.Configure<ExpiredCredentialPurgeOptions>(
            configuration.GetSection(ExpiredCredentialPurgeOptions.SectionName));
        services.AddHostedService<ExpiredCredentialPurgeService>();

        services.Configure<DeviceCleanupOptions>(
            configuration.GetSection(DeviceCleanupOptions.SectionName));
        services.AddHostedService<DeviceCleanupService>();

        services.Configure<UserLifecycleOptions>(
            configuration.GetSection(UserLifecycleOptions.SectionName));
        services.AddHostedService<UserLifecycleService>();

        // Agent revocation cache refresh.
        services.Configure<AgentRevocationCacheRefreshOptions>(
            configuration.GetSection(AgentRevocationCacheRefreshOptions.SectionName));
        services.AddHostedService<AgentRevocationCacheRefreshService>();

        services.Configure<DeploymentJobRunnerOptions>(
            configuration.GetSection(DeploymentJobRunnerOptions.SectionName));
        services.AddHostedService<DeploymentJobRunnerService>();

        services.Configure<ScheduledDeploymentOptions>(
            configuration.GetSection(ScheduledDeploymentOptions.SectionName));
        services.AddHostedService<ScheduledDeploymentService>();

        services.Configure<ScepProvisionedObjectReaperOptions>(
            configuration.GetSection(ScepProvisionedObjectReaperOptions.SectionName));
        services.AddHostedService<ScepProvisionedObjectReaperService>();

        services.Configure<LicenseExpiryWarningOptions>(
            configuration.GetSection(LicenseExpiryWarningOptions.SectionName));
        services.AddHostedService<LicenseExpiryWarningService>();

        services.Configure<RenewalCheckOptions>(
            configuration.GetSection(RenewalCheckOptions.SectionName));
        services.AddHostedService<RenewalCheckService>();

        // Private cert renewal trigger
        services.Configure<PrivateCertRenewalOptions>(
            configuration.GetSection(PrivateCertRenewalOptions.SectionName));
        services.AddHostedService<PrivateCertRenewalService>();

        services.Configure<CaExpiryWarningOptions>(
            configuration.GetSection(CaExpiryWarningOptions.SectionName));
        services.AddHostedService<CaExpiryWarningService>();

        // Section names do not always follow the class names: the revocation and approval rule
        // engines read RuleEngine and ApprovalRuleEngine.
        services.Configure<RevocationRuleEngineOptions>(
            configuration.GetSection(RevocationRuleEngineOptions.SectionName));
        services.AddHostedService<RevocationRuleEngineService>();

        services.Configure<EnrollmentApprovalRuleEngineOptions>(
            configuration.GetSection(EnrollmentApprovalRuleEngineOptions.SectionName));
        services.AddHostedService<EnrollmentApprovalRuleEngineService>();

        // Notification delivery pipeline
        services.Configure<NotificationDeliveryOptions>(
            configuration.GetSection(NotificationDeliveryOptions.SectionName));
        // The sender factory is scoped; the webhook sender uses a typed HttpClient.
        services.AddScoped<IEmailSenderFactory, MailSenderFactory>();
        // Registers HttpWebhookSender as IWebhookSender, with an HttpClient supplied by the client
        // factory. The 30-second timeout caps each webhook call.
        services.AddHttpClient<IWebhookSender, HttpWebhookSender>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        services.AddHostedService<NotificationDeliveryService>();

        // Syslog forwarder — one singleton serves both as ISyslogForwarder and
        // as a hosted service.
        services.AddSingleton<SyslogForwarder>();
        // Both registrations resolve the one SyslogForwarder singleton, so callers of
        // ISyslogForwarder and the hosted loop share one instance and its state. Registering the
        // interface straight to the class would build a second instance.
        services.AddSingleton<ISyslogForwarder>(sp => sp.GetRequiredService<SyslogForwarder>());
        services.AddHostedService(sp => sp.GetRequiredService<SyslogForwarder>());

        return services;
    }
}
