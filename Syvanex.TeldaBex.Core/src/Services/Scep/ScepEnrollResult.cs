namespace Syvanex.TeldaBex.Core.Services.Scep;

/// <summary>
/// The outcome of <see cref="IScepService.ProcessEnrollAsync"/>.
/// </summary>
public sealed record ScepEnrollResult(
    ScepEnrollOutcome Outcome,
    byte[]? SignedResponseDer = null,
    string? ErrorDescription = null);
