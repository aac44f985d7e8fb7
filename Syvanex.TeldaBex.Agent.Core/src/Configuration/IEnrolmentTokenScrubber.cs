/*
 * Single-operation contract; false covers both nothing to remove and a failed removal.
 */
namespace Syvanex.TeldaBex.Agent.Core.Configuration;

public interface IEnrolmentTokenScrubber
{
    /// <summary>Removes the enrolment token from the config; true if it was removed.</summary>
    bool Scrub();
}
