/*
 * Checks how the deployment code is wired into dependency injection, then runs one webhook
 * deployment end to end against PostgreSQL. Services builds the container that both tests use:
 * in-memory configuration holding the connection string, ephemeral data protection, and the data
 * and deployment registrations. The second test seeds a new database and stores a self-signed
 * certificate with a webhook target that points at a loopback HttpListener. It then queues the
 * deploy and processes it, each in its own scope. Finally it checks the stored run, the target's
 * last status and the JSON body the listener received.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.AgentRollout;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Tests;

public class DeploymentTests
{
    [Fact]
    public void Registration_resolves_the_service_and_one_executor_per_target_type()
    {
        // ValidateOnBuild and ValidateScopes make the build throw if any registration cannot be
        // built or a scoped service is taken from the root, so this test also checks the whole
        // container.
        using var sp = Services(PgAdmin).BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = sp.CreateScope();

        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IDeploymentService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IDeploymentConnectivityService>());
        Assert.True(scope.ServiceProvider.GetRequiredService<IAgentPushTransport>().IsSupported);
        // Distinct is needed because Enum.GetValues returns one entry per name, so an alias with
        // the same value would appear twice. Because the two sorted sequences are compared in
        // full, a missing executor or a second executor for the same type fails the test.
        var types = scope.ServiceProvider.GetServices<IDeploymentExecutor>().Select(e => e.TargetType).Order();
        Assert.Equal(Enum.GetValues<DeploymentTargetType>().Distinct().Order(), types);
    }

    [Fact]
    public async Task Queued_deploy_runs_the_webhook_executor_and_records_the_run()
    {
        var name = "teldabex_deploy_" + Guid.NewGuid().ToString("N");
        await ExecAsync(PgAdmin, $"CREATE DATABASE \"{name}\"");
        try
        {
            // Pooling is turned off so no idle pooled connection keeps the new database open when
            // the finally block drops it.
            await using var sp = Services(new NpgsqlConnectionStringBuilder(PgAdmin) { Database = name, Pooling = false }.ConnectionString)
                .BuildServiceProvider();
            using var rsa = RSA.Create(2048);
            using var cert = new CertificateRequest("CN=deploy.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            var port = FreePort();
            var target = new DeploymentTarget
            {
                Name = "hook",
                Type = DeploymentTargetType.Webhook,
                ConfigJson = $$"""{"url":"http://127.0.0.1:{{port}}/cert"}""",
            };
            await using (var scope = sp.CreateAsyncScope())
            {
                await scope.ServiceProvider.GetRequiredService<DatabaseSeeder>().SeedAsync();
                var pub = new PublicCertificate
                {
                    CommonName = "deploy.test",
                    Thumbprint = cert.Thumbprint,
                    CertificatePem = cert.ExportCertificatePem(),
                    EncryptedPfxBase64 = sp.GetRequiredService<IDataProtectionProvider>().CreateProtector("Syvanex.TeldaBex.Acme.Keys")
                        .Protect(Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12))),
                    NotAfter = cert.NotAfter.ToUniversalTime(),
                };
                await scope.ServiceProvider.GetRequiredService<IPublicCertificateRepository>().SaveAsync(pub);
                target.PublicCertificateId = pub.Id;
                var targets = scope.ServiceProvider.GetRequiredService<IDeploymentTargetRepository>();
                await targets.AddAsync(target);
                await targets.SaveAsync();
            }

            // The listener starts before the deploy is queued, so the executor's POST to the
            // target URL finds a server. It accepts exactly one request, replies 204 and returns
            // the parsed body.
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var received = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return JsonDocument.Parse(body).RootElement;
            });

            // The deploy route only queues; the job runner completes the run in its own scope.
            await using (var scope = sp.CreateAsyncScope())
                await scope.ServiceProvider.GetRequiredService<IDeploymentService>().StartDeployTargetAsync(target.Id);
            await using (var scope = sp.CreateAsyncScope())
                await scope.ServiceProvider.GetRequiredService<IDeploymentService>().ProcessPendingDeploymentsAsync();

            await using (var scope = sp.CreateAsyncScope())
            {
                var run = Assert.Single(await scope.ServiceProvider.GetRequiredService<IDeploymentRunRepository>().GetByTargetIdAsync(target.Id));
                var row = Assert.Single(run.TargetResults);
                // The executor's error message is passed as the failure text, so a failed deploy
                // reports why it failed.
                Assert.True(row.Status == DeploymentTargetResultStatus.Success, row.ErrorMessage);
                Assert.True(run.Succeeded && run.CompletedAt is not null);
                var stored = await scope.ServiceProvider.GetRequiredService<IDeploymentTargetRepository>().GetByIdAsync(target.Id);
                Assert.Equal(DeploymentTargetResultStatus.Success, stored!.LastStatus);
                Assert.Equal(cert.Thumbprint, stored.LastDeployedThumbprint);
            }
            // The payload is read only after the run is checked. WaitAsync limits the wait to ten
            // seconds in case no request ever arrives.
            var payload = await received.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(cert.Thumbprint, payload.GetProperty("thumbprint").GetString());
            Assert.Contains("PRIVATE KEY", payload.GetProperty("privateKey").GetString());
        }
        finally
        {
            await ExecAsync(PgAdmin, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
        }
    }

    private static ServiceCollection Services(string connectionString)
    {
        // The key ConnectionStrings:PostgreSql is where AddTeldaBexData reads the database to use.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:PostgreSql"] = connectionString,
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging().AddSingleton<IConfiguration>(config);
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        services.AddTeldaBexData(config);
        services.AddTeldaBexDeployment();
        return services;
    }
}
