/*
 * Registers the data layer with dependency injection: the PostgreSQL-backed context, the
 * repository implementations and the seeder. The context options are built inside a callback that
 * receives the service provider. The connection string and environment therefore come from the
 * resolved IConfiguration and IHostEnvironment at the time the options are built. The environment
 * decides whether connection retries and detailed diagnostics are turned on. Everything is
 * registered as scoped, which matches the lifetime AddDbContext gives the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Data.Repositories;

namespace Syvanex.TeldaBex.Data;

public static class DataServiceExtensions
{
    /// <summary>
    /// Used only when neither the PostgreSql nor the Default connection string is configured.
    /// </summary>
    public const string DefaultConnectionString = "Host=localhost;Database=teldabex;Username=teldabex;Password=teldabex";

    /// <summary>
    /// Call this once at startup. It returns the same collection, so registrations can be chained.
    /// </summary>
    public static IServiceCollection AddTeldaBexData(this IServiceCollection services, IConfiguration configuration)
    {
        // Use Npgsql's current (non-legacy) timestamp behaviour.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", false);

        // The options callback runs when context options are built, not at registration time.
        services.AddDbContext<TeldaBexDbContext>((serviceProvider, options) =>
        {
            var cfg = serviceProvider.GetRequiredService<IConfiguration>();
            // The lookup order is PostgreSql, then Default, then the constant. Only a missing
            // entry (null) falls through. For example, if only Default is set, that value is used.
            var connectionString = cfg.GetConnectionString("PostgreSql")
                ?? cfg.GetConnectionString("Default")
                ?? DefaultConnectionString;

            // Capture the host environment once; it drives both the retry handling below and
            // the detailed-logging gate.
            var hostEnvironment = serviceProvider.GetService<IHostEnvironment>();
            // GetService returns null when no host environment is registered. In that case
            // isTestingEnvironment is false, and retries stay on. The name comparison ignores
            // case.
            var isTestingEnvironment = string.Equals(hostEnvironment?.EnvironmentName, "Testing", StringComparison.OrdinalIgnoreCase);

            options.UseNpgsql(connectionString, npg =>
            {
                // Points migrations at this assembly, so the MigrateAsync call in DatabaseSeeder
                // finds the migrations compiled here.
                npg.MigrationsAssembly(typeof(TeldaBexDbContext).Assembly.FullName);
                if (!isTestingEnvironment)
                {
                    // Failed commands are retried up to three times, except in the Testing
                    // environment. While retries are on, EF Core requires transactions that user
                    // code begins to run inside an execution strategy.
                    npg.EnableRetryOnFailure(maxRetryCount: 3);
                }
                // Each database command may run for up to 60 seconds before it times out.
                npg.CommandTimeout(60);
            });

            // Sensitive data logging and detailed errors are enabled only in the Development
            // environment, read from the injected IHostEnvironment or the
            // ASPNETCORE_ENVIRONMENT variable.
            if (string.Equals(hostEnvironment?.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase)
                || Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development")
            {
                // Turned on if either the host environment or ASPNETCORE_ENVIRONMENT names
                // Development. The variable check is case-sensitive, so "development" in the
                // variable alone does not enable it, while the same value as the host environment
                // name does.
                options.EnableSensitiveDataLogging()
                       .EnableDetailedErrors();
            }

            // Suppress the pending-model-changes and collection-without-comparer warnings.
            options.ConfigureWarnings(w => w
                .Ignore(RelationalEventId.PendingModelChangesWarning)
                .Ignore(CoreEventId.CollectionWithoutComparer));
        });

        // The repositories are scoped, so they have the same lifetime as the context and never
        // outlive the scope they were resolved in.
        services.AddScoped<ICaRepository, CaRepository>();
        services.AddScoped<ICertificateRepository, CertificateRepository>();
        services.AddScoped<ITemplateRepository, TemplateRepository>();
        services.AddScoped<IDeviceRepository, DeviceRepository>();
        services.AddScoped<IRevocationRepository, RevocationRepository>();
        services.AddScoped<IAuditRepository, AuditRepository>();
        services.AddScoped<IEnrollmentRequestRepository, EnrollmentRequestRepository>();
        services.AddScoped<IEnrollmentApprovalRuleRepository, EnrollmentApprovalRuleRepository>();
        services.AddScoped<IApiKeyRepository, ApiKeyRepository>();
        services.AddScoped<INotificationRepository, NotificationRepository>();
        services.AddScoped<INotificationDeliveryRepository, NotificationDeliveryRepository>();
        services.AddScoped<IAlertConfigRepository, AlertConfigRepository>();
        services.AddScoped<IScepChallengeRepository, ScepChallengeRepository>();
        services.AddScoped<IAgentInstallTokenRepository, AgentInstallTokenRepository>();
        services.AddScoped<ILicenseRepository, LicenseRepository>();
        services.AddScoped<IAdDomainRepository, AdDomainRepository>();
        services.AddScoped<ISystemSettingsRepository, SystemSettingsRepository>();
        services.AddScoped<IPortalCsrRepository, PortalCsrRepository>();
        services.AddScoped<IDnsProviderRepository, DnsProviderRepository>();
        services.AddScoped<IAcmeAccountRepository, AcmeAccountRepository>();
        services.AddScoped<IPublicCertificateRepository, PublicCertificateRepository>();
        services.AddScoped<IPrivateCertificateRepository, PrivateCertificateRepository>();
        services.AddScoped<IDeploymentTargetRepository, DeploymentTargetRepository>();
        services.AddScoped<IDeploymentCredentialRepository, DeploymentCredentialRepository>();
        services.AddScoped<IScriptSigningRequestRepository, ScriptSigningRequestRepository>();
        services.AddScoped<IDeploymentRunRepository, DeploymentRunRepository>();
        services.AddScoped<IAgentRolloutJobRepository, AgentRolloutJobRepository>();
        services.AddScoped<IAgentGroupRepository, AgentGroupRepository>();
        services.AddScoped<IScepEndpointRepository, ScepEndpointRepository>();
        services.AddScoped<IEstEndpointRepository, EstEndpointRepository>();
        services.AddScoped<ISsoProviderRepository, SsoProviderRepository>();
        services.AddScoped<IAdminUserRepository, AdminUserRepository>();
        services.AddScoped<IBlockedIpRepository, BlockedIpRepository>();

        // Scoped like the context it depends on. To run SeedAsync at startup, resolve the seeder
        // from a scope you create, not from the root provider.
        services.AddScoped<DatabaseSeeder>();

        return services;
    }
}
