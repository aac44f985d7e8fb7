/*
 * Decides per request whether the local listening port may serve the requested path. A port in the
 * agent-only set serves only paths under /agent; every other port serves everything, and an empty
 * set allows every request. Explain supplies the text for the rejection response.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Decides whether a request may be served on a given local listening port,
/// given which ports the agent endpoints are confined to.
/// </summary>
public static class ListenerPortGuard
{
    /// <summary>Path prefix the agent endpoints live under.</summary>
    public const string AgentPathPrefix = "/agent";

    /// <summary>
    /// <paramref name="localPort"/> is the local port of the socket a request
    /// arrived on. If that port is in <paramref name="agentPorts"/> — the
    /// agent-only listeners — the request must be an agent path; every other
    /// listener always serves the full app.
    /// </summary>
    public static bool IsAllowed(int localPort, PathString path, IReadOnlySet<int> agentPorts)
    {
        // For example, with agentPorts {9443}: /admin on 443 is allowed; /agent/checkin on 9443 is
        // allowed; /admin on 9443 is refused.
        if (!agentPorts.Contains(localPort))
        {
            return true; // ordinary listener: always the full app
        }

        // Whole-segment match ignoring case, so "/Agent/x" passes but "/agentx" does not.
        return path.StartsWithSegments(AgentPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Human-readable reason used by the rejection response.</summary>
    public static string Explain(int localPort) =>
        $"This port ({localPort}) serves only agent endpoints ({AgentPathPrefix}/*). " +
        $"The admin console, the REST API and the PKI protocol endpoints are on the main HTTPS port.";
}
