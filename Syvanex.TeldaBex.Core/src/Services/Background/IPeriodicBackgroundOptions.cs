namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// The on/off switch and cadence every <see cref="PeriodicBackgroundServiceBase{TOptions}"/> reads.
/// </summary>
public interface IPeriodicBackgroundOptions
{
    bool Enabled { get; }

    int IntervalSeconds { get; }
}
