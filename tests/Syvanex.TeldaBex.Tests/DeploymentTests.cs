using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.AgentRollout;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Tests;

public class DeploymentTests
{
    [Fact]
    public void Registration_resolves_the_service_and_one_executor_per_target_type()
    {
        using var sp = Services(new Store()).BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = sp.CreateScope();

        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IDeploymentService>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IDeploymentConnectivityService>());
        Assert.True(scope.ServiceProvider.GetRequiredService<IAgentPushTransport>().IsSupported);
        var types = scope.ServiceProvider.GetServices<IDeploymentExecutor>().Select(e => e.TargetType).Order();
        Assert.Equal(Enum.GetValues<DeploymentTargetType>().Distinct().Order(), types);
    }

    [Fact]
    public async Task Queued_deploy_runs_the_webhook_executor_and_records_the_run()
    {
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=deploy.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var store = new Store();
        using var sp = Services(store).BuildServiceProvider();
        var pfx = Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12));
        var pub = new PublicCertificate
        {
            CommonName = "deploy.test",
            Thumbprint = cert.Thumbprint,
            CertificatePem = cert.ExportCertificatePem(),
            EncryptedPfxBase64 = sp.GetRequiredService<IDataProtectionProvider>().CreateProtector("Syvanex.TeldaBex.Acme.Keys").Protect(pfx),
            NotAfter = cert.NotAfter.ToUniversalTime(),
        };
        store.PublicCerts[pub.Id] = pub;

        var port = FreePort();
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

        var target = new DeploymentTarget
        {
            Name = "hook",
            Type = DeploymentTargetType.Webhook,
            PublicCertificateId = pub.Id,
            ConfigJson = $$"""{"url":"http://127.0.0.1:{{port}}/cert"}""",
        };
        store.Targets[target.Id] = target;

        using (var scope = sp.CreateScope())
        {
            var deploy = scope.ServiceProvider.GetRequiredService<IDeploymentService>();
            await deploy.StartDeployTargetAsync(target.Id);
            Assert.Equal(DeploymentTargetResultStatus.Deploying, target.LastStatus);
            await deploy.ProcessPendingDeploymentsAsync();
        }

        var run = Assert.Single(store.Runs);
        var row = Assert.Single(run.TargetResults);
        Assert.True(row.Status == DeploymentTargetResultStatus.Success, row.ErrorMessage);
        Assert.True(run.Succeeded);
        Assert.NotNull(run.CompletedAt);
        var payload = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(cert.Thumbprint, payload.GetProperty("thumbprint").GetString());
        Assert.Contains("PRIVATE KEY", payload.GetProperty("privateKey").GetString());
        Assert.Equal(DeploymentTargetResultStatus.Success, target.LastStatus);
        Assert.Equal(cert.Thumbprint, target.LastDeployedThumbprint);
        Assert.Contains(store.Audit, a => a.EventType == "Deployment.Succeeded");
    }

    private static ServiceCollection Services(Store store)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        services.AddSingleton(store.Proxy<IDeploymentTargetRepository>());
        services.AddSingleton(store.Proxy<IDeploymentCredentialRepository>());
        services.AddSingleton(store.Proxy<IDeploymentRunRepository>());
        services.AddSingleton(store.Proxy<ICertificateRepository>());
        services.AddSingleton(store.Proxy<IPublicCertificateRepository>());
        services.AddSingleton(store.Proxy<IAuditRepository>());
        services.AddTeldaBexDeployment();
        return services;
    }

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>In-memory stand-in for the Data repositories: answers the calls the deployment service makes.</summary>
    public sealed class Store
    {
        public readonly Dictionary<Guid, DeploymentTarget> Targets = new();
        public readonly Dictionary<Guid, PublicCertificate> PublicCerts = new();
        public readonly List<DeploymentRun> Runs = new();
        public readonly List<AuditLogEntry> Audit = new();

        public T Proxy<T>() where T : class
        {
            var proxy = DispatchProxy.Create<T, RepoProxy>();
            ((RepoProxy)(object)proxy).Store = this;
            return proxy;
        }

        internal object? Answer(string repo, string method, object?[] args) => (repo, method) switch
        {
            (nameof(IDeploymentTargetRepository), "GetByIdAsync") => Targets.GetValueOrDefault((Guid)args[0]!),
            (nameof(IPublicCertificateRepository), "GetByIdAsync") => PublicCerts.GetValueOrDefault((Guid)args[0]!),
            (nameof(IDeploymentRunRepository), "AddAsync") => Add(Runs, (DeploymentRun)args[0]!),
            (nameof(IDeploymentRunRepository), "GetActiveAsync") => Runs.Where(r => r.CompletedAt is null).ToList(),
            (nameof(IAuditRepository), "AddAsync") => Add(Audit, (AuditLogEntry)args[0]!),
            _ => null,
        };

        private static object? Add<TItem>(List<TItem> list, TItem item) { list.Add(item); return null; }
    }

    public class RepoProxy : DispatchProxy
    {
        internal Store Store = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var result = Store.Answer(method!.DeclaringType!.Name, method.Name, args ?? []);
            var type = method.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Task<>)) return result;
            var inner = type.GetGenericArguments()[0];
            result ??= inner.IsValueType ? Activator.CreateInstance(inner) : null;
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [result]);
        }
    }
}
