/*
 * Clears TeldaBex:Server:EnrolmentToken in the agent's JSON config file by setting it to an empty
 * string, then writes the whole tree back through a temp file and File.Replace. Scrub returns true
 * only when a non-empty token was found and the file was replaced. Every other path, including
 * exceptions, returns false, with a warning where something failed, so repeated calls are
 * harmless. A second call finds the empty token and returns false. Lookups ignore case at each
 * level, as the host's binder does.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Agent.Core.Configuration;

/// <summary>
/// Removes the one-shot enrolment token from the agent config once the device
/// is bound to its per-device identity. The config is the SAME
/// file at every deployment tier (per-machine \Program Files\Syvanex\TeldaBex\Agent\agent-
/// AGENTBASEURL.cfg, per-user %APPDATA%\Syvanex\TeldaBex\Agent-User\agent-AGENTBASEURL.cfg), so a
/// single implementation serves both the machine and user agents.
///
/// Best-effort and side-effect-bounded: a missing file, an unparsable file,
/// or a write failure leaves the agent running exactly as before - the
/// token is only dead weight once the device has its cert.
///
/// The edit is TARGETED rather than a deserialise/serialise round trip:
/// the install writes the token into the TeldaBex:Server section, and only
/// that one node changes.
/// </summary>
public sealed class JsonConfigEnrolmentTokenScrubber : IEnrolmentTokenScrubber
{
    /// <summary>
    /// Fixed at construction and not checked there, so a missing file is only noticed inside Scrub.
    /// </summary>
    private readonly string _configPath;
    private readonly ILogger<JsonConfigEnrolmentTokenScrubber> _logger;

    public JsonConfigEnrolmentTokenScrubber(string configPath, ILogger<JsonConfigEnrolmentTokenScrubber> logger)
    {
        _configPath = configPath;
        _logger = logger;
    }

    public bool Scrub()
    {
        try
        {
            if (!File.Exists(_configPath))
            {
                return false;
            }

            JsonNode? root;
            try
            {
                // Same parse options as host config binding: the files carry
                // banner comments and trailing commas.
                var parseOptions = new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                // A literal null document parses to a null root; the lookups below then find
                // nothing, and Scrub returns false.
                root = JsonNode.Parse(File.ReadAllText(_configPath), null, parseOptions);
            }
            catch (JsonException)
            {
                _logger.LogWarning("Could not parse {Path}; leaving the enrolment token in place.", _configPath);
                return false;
            }

            // Case-insensitive node lookups, matching the binder: an operator
            // may hand-write teldabex/enrolmenttoken in any case.
            var server = Child(Child(root, "TeldaBex"), "Server") as JsonObject;
            // Keeps the key as spelled in the file, say enrolmentToken, so the write below
            // overwrites that property instead of adding a second one with different casing.
            var key = server?.Select(p => p.Key)
                             .FirstOrDefault(k => string.Equals(k, "EnrolmentToken", StringComparison.OrdinalIgnoreCase));
            if (server is null || key is null)
            {
                return false;
            }

            if (server[key] is not JsonValue tokenNode)
            {
                return false;                       // a nested value is not ours to set
            }
            // A number or boolean token fails TryGetValue<string> and is left as it is.
            if (!tokenNode.TryGetValue<string>(out var current) || string.IsNullOrEmpty(current))
            {
                return false;                       // already scrubbed, or empty in the file to begin with
            }

            server[key] = string.Empty;

            // Atomic swap, written BESIDE the real file (ReplaceFile needs both
            // on one volume): the config carries mTLS key/cert/CA PATHS that
            // must survive a mid-write power loss, not just this one value.
            var tmp = _configPath + ".scrub.tmp";
            // root is non-null here because server was found inside it. Comments were skipped at
            // parse time and trailing commas are not written, so the rewritten file loses both and
            // is re-indented.
            File.WriteAllText(tmp, root!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            if (!OperatingSystem.IsWindows())
            {
                // Gives the temp file the original file's Unix mode, so the replaced config keeps
                // its permissions instead of the process default.
                File.SetUnixFileMode(tmp, File.GetUnixFileMode(_configPath));
            }
            // A null backup name means no copy of the old file is kept.
            File.Replace(tmp, _configPath, null);

            _logger.LogInformation(
                "Removed the enrolment token from {Path}: the agent is enrolled and no longer needs it. " +
                "Re-enrolling this device will need a freshly downloaded agent config.", _configPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove the enrolment token from {Path}; it stays in place.", _configPath);
            return false;
        }
    }

    // Case-insensitive child lookup, matching the host's config binder.
    private static JsonNode? Child(JsonNode? node, string name)
        => node is JsonObject obj
            ? obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value
            : null;
}
