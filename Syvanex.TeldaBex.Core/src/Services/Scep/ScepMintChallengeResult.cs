namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// The outcome of <see cref="IScepService.MintDynamicChallengeAsync"/>: the minted challenge
/// token, its expiry and, optionally, the CA thumbprint to show alongside it.
/// </summary>
/// <remarks>
/// <see cref="NdesFormat"/> defaults to <c>true</c>.
/// </remarks>
public sealed record ScepMintChallengeResult(
    ScepMintChallengeOutcome Outcome,
    string? Token = null,
    DateTime? ExpiresAtUtc = null,
    int ExpiryMinutes = 0,
    string? CaThumbprint = null,
    bool NdesFormat = true);
