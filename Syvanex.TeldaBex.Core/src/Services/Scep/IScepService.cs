namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// The SCEP operations behind the <c>/scep/{slug}</c> endpoints.
/// </summary>
public interface IScepService
{
    Task<string> GetCaCapsAsync(string slug, CancellationToken ct = default);

    Task<byte[]?> GetNextCaCertAsync(string slug, CancellationToken ct = default);

    Task<ScepGetCaCertResult?> GetCaCertAsync(
        string slug, string? deviceHint, string? requestorIp, CancellationToken ct = default);

    Task<ScepMintChallengeResult> MintDynamicChallengeAsync(
        string slug, string? username, string? password, string? deviceHint, string? requestorIp,
        CancellationToken ct = default);

    Task<ScepEnrollResult> ProcessEnrollAsync(
        string slug, byte[] pkiMessageDer, string? requestorIp, CancellationToken ct = default);
}
