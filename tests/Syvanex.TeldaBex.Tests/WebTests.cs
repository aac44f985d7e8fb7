using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Web.Licensing;

namespace Syvanex.TeldaBex.Tests;

public class WebTests
{
    [Fact]
    public async Task Licence_server_stand_in_refuses_activation_as_revoked()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/licence-server/server.py"))) root = Path.GetDirectoryName(root)!;
        var port = FreePort();
        using var stub = Process.Start("python3", $"{Path.Combine(root, "stubs/licence-server/server.py")} {port}");
        try
        {
            // Up to 50 connection attempts 100 ms apart, about five seconds. If the port never
            // opens, the loop just ends and the activation call below fails instead.
            for (var i = 0; i < 50; i++)
            {
                try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, port); break; }
                catch (SocketException) { await Task.Delay(100); }
            }
            var client = new LicenseGateClient(new HttpClient(), new Config($"http://127.0.0.1:{port}"), NullLogger<LicenseGateClient>.Instance);

            var result = await client.ActivateAsync("KEY", Guid.NewGuid().ToString(), "instance");

            Assert.True(result.Reached);
            Assert.Null(result.Token);
            Assert.Equal(CallHomeVerdict.Revoked, CallHomeVerdicts.FromError(result.Error));
        }
        finally { stub.Kill(); }
    }

    [Fact]
    public async Task Api_key_scheme_accepts_usable_key_by_hash_with_its_scopes_and_refuses_revoked()
    {
        var keys = new Keys();
        var services = new ServiceCollection().AddLogging().AddSingleton<IApiKeyRepository>(keys);
        services.AddAuthentication().AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationOptions.SchemeName, _ => { });
        await using var provider = services.BuildServiceProvider();
        // Each call gets a new scope and a new HttpContext, so the user set on one context never
        // carries into the next attempt.
        async Task<(AuthenticateResult, HttpContext)> AuthAsync(string raw)
        {
            var http = new DefaultHttpContext { RequestServices = provider.CreateScope().ServiceProvider };
            http.Request.Headers["X-Api-Key"] = raw;
            return (await http.AuthenticateAsync(ApiKeyAuthenticationOptions.SchemeName), http);
        }
        // Add stores only the hash and the first four characters as the prefix, so raw keys
        // shorter than four characters would throw in raw[..4].
        var enroll = keys.Add("enroll-raw", ApiKeyScope.Enroll);
        keys.Add("revoked-raw", ApiKeyScope.Enroll).IsRevoked = true;

        var (ok, okHttp) = await AuthAsync("enroll-raw");
        // The regex requires exactly 64 lowercase hex digits, pinning the format GetByHashAsync
        // compares against.
        Assert.Matches("^[0-9a-f]{64}$", enroll.KeyHash);
        Assert.True(ok.Succeeded);
        // An Enroll key yields both the read and the enroll scope claims.
        Assert.True(ok.Principal!.HasClaim("scope", "teldabex:read") && ok.Principal.HasClaim("scope", "teldabex:enroll"));
        // GetCaller reads the principal from HttpContext.User, so User has to be assigned before
        // it is called.
        okHttp.User = ok.Principal;
        Assert.Equal(enroll.Id, okHttp.GetCaller().ApiKeyId);
        // LastUsedAt is only set through TouchLastUsedAsync, so a non-null value shows the scheme
        // recorded the use.
        Assert.NotNull(enroll.LastUsedAt);
        // The revoked key is found by its hash but refused, while "unknown" has no matching hash
        // at all.
        Assert.False((await AuthAsync("revoked-raw")).Item1.Succeeded);
        Assert.False((await AuthAsync("unknown")).Item1.Succeeded);
    }

    [Fact]
    public void Management_allowlist_admits_listed_networks_and_loopback_only()
    {
        Assert.True(ManagementIpAllowlistMatcher.TryParse("10.1.0.0/16", out var net));
        IReadOnlyList<IPNetwork> list = [net];
        // An IPv4-mapped IPv6 address matches the IPv4 /16 network.
        Assert.True(ManagementIpAllowlistMatcher.Matches(IPAddress.Parse("::ffff:10.1.2.3"), list));
        // Loopback is admitted even when the list is empty.
        Assert.True(ManagementIpAllowlistMatcher.Matches(IPAddress.Parse("::ffff:127.0.0.1"), []));
        Assert.False(ManagementIpAllowlistMatcher.Matches(IPAddress.Parse("10.2.0.1"), list));
        Assert.False(ManagementIpAllowlistMatcher.TryParse("not-an-ip", out _));
    }

    sealed class Config(string url) : ILicenseConfigProvider
    {
        public bool AllowUntrustedTlsSnapshot => false;
        public Task<LicensingSettings> GetSettingsAsync(CancellationToken ct = default) => Task.FromResult(new LicensingSettings { ServerUrl = url });
        public Task<LicensingOptions> GetEffectiveAsync(CancellationToken ct = default) => Task.FromResult(new LicensingOptions { Enabled = true, ServerUrl = url });
        public Task SaveSettingsAsync(LicensingSettings settings, string updatedBy, CancellationToken ct = default) => Task.CompletedTask;
    }

    sealed class Keys : IApiKeyRepository
    {
        readonly List<ApiKey> _keys = [];
        public ApiKey Add(string raw, ApiKeyScope scope)
        {
            var key = new ApiKey { Name = raw, Scope = scope, KeyHash = ApiKeyAuthenticationHandler.HashKey(raw), KeyPrefix = raw[..4] };
            _keys.Add(key);
            return key;
        }
        public Task<ApiKey?> GetByHashAsync(string keyHashHex, CancellationToken ct = default) => Task.FromResult(_keys.FirstOrDefault(k => k.KeyHash == keyHashHex));
        /// <summary>
        /// Single throws if the id is absent, which would surface a touch for a key that was never
        /// added.
        /// </summary>
        public Task TouchLastUsedAsync(Guid id, DateTime when, CancellationToken ct = default) { _keys.Single(k => k.Id == id).LastUsedAt = when; return Task.CompletedTask; }
        public Task<ApiKey?> GetByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ApiKey>> GetAllAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task SaveAsync(ApiKey key, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpdateAsync(ApiKey key, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
