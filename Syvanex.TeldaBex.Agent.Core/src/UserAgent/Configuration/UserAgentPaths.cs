/*
 * Resolves the user agent's configured file paths: a rooted path is used as given, a relative one
 * is joined onto the user's roaming application data folder.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

public static class UserAgentPaths
{
    public static string Resolve(string configured)
        => Path.IsPathRooted(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), configured);
}
