namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// The outcome of <see cref="IScepService.GetCaCertAsync"/> — the DER CA certificate
/// plus the minted challenge.
/// </summary>
public sealed record ScepGetCaCertResult(byte[] CaCertDer, string ChallengeToken, Guid ChallengeId);
