/*
 * Contract for the settings holder: Initialise once at host start, then Apply on each heartbeat;
 * Current returns the latest snapshot.
 */
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.Configuration;

public interface IAgentSettingsProvider
{
    /// <summary>The settings currently in effect.</summary>
    AgentSettingsSnapshot Current { get; }

    /// <summary>Fills the snapshot from the local configuration.</summary>
    void Initialise(AgentOptions localOptions);

    /// <summary>Replaces the snapshot with the settings the server sent.</summary>
    void Apply(AgentSettingsPayload payload);
}
