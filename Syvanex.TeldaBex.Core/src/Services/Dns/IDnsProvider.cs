namespace Syvanex.TeldaBex.Core.Services.Dns;

/// <summary>
/// Publishes and removes the ACME DNS-01 TXT records of one DNS provider.
/// </summary>
public interface IDnsProvider
{
    DnsProviderType ProviderType { get; }

    Task PublishChallengeAsync(string domain, string txtValue, CancellationToken ct = default);

    Task RemoveChallengeAsync(string domain, string txtValue, CancellationToken ct = default);

    /// <summary>Checks the credentials and zone access; never throws.</summary>
    Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken ct = default);
}
