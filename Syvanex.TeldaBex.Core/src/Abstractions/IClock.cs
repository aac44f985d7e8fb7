/*
 * Source of the current UTC time, so code that depends on time can be given a fixed clock.
 */
namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IClock
{
    DateTime UtcNow { get; }
}
