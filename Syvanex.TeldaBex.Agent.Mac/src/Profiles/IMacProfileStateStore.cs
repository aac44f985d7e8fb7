namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>
/// Persists the Mac profile prompt state.
/// </summary>
public interface IMacProfileStateStore
{
    Task<MacProfilePromptState?> ReadAsync(CancellationToken ct = default);

    Task WriteAsync(MacProfilePromptState state, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
