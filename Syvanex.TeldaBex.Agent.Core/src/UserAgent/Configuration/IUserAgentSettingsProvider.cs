/*
 * User-agent counterpart of IAgentSettingsProvider, fed by the same server AgentSettingsPayload.
 */
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

public interface IUserAgentSettingsProvider
{
    UserAgentSettingsSnapshot Current { get; }
    void Initialise(UserAgentOptions localOptions);
    void Apply(AgentSettingsPayload payload);
}
