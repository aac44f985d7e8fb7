/*
 * Overlays credential secrets onto a target's JSON configuration. Both strings are parsed as JSON
 * objects, and each of seven fixed keys that the credential holds as a non-empty string replaces
 * the target's entry; the target is then written back out compactly. Any parse or value failure
 * returns the target string untouched, so callers always get a configuration string back.
 */
using System.Text.Json.Nodes;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Merges an <c>AuthCredential</c>'s sealed auth configuration into a deployment target's own method
/// configuration.
/// </summary>
/// <remarks>
/// <para>Executors keep reading their existing config field names. The overlay copies the credential's
/// values for those fields into the target's configuration.</para>
/// <para>Pure config → config transformation: no seam/timing/dependency calls, and deterministic.</para>
/// </remarks>
public static class DeploymentCredentialOverlay
{
    /// <summary>All seven overlaid config keys.</summary>
    private static readonly string[] OverlayFields =
    [
        "username",
        "encryptedPassword",
        "encryptedPrivateKey",
        "encryptedBearerToken",
        "encryptedClientCertPfx",
        "encryptedClientCertPassword",
        "encryptedAdminToken",
    ];

    /// <summary>
    /// Returns <paramref name="targetConfigJson"/> with each non-empty credential field overriding the
    /// target's own. Fields absent or empty on the credential leave the target's value untouched — so a
    /// method executor behaves exactly as it did when the target carried the values inline.
    /// </summary>
    /// <param name="targetConfigJson">The target's <c>Configuration</c> JSON — returned unchanged if it
    /// is not a JSON object (e.g. blank or malformed), so a bad config still fails where it always did.</param>
    /// <param name="credentialConfigJson">The credential's sealed <c>Configuration</c> JSON.</param>
    public static string Apply(string targetConfigJson, string credentialConfigJson)
    {
        // Everything sits inside the try, so a null argument, malformed JSON or a non-string
        // credential value all land in the catch and yield the original target text.
        try
        {
            // A JSON array, scalar or null parses to something other than an object and is passed
            // back exactly as given.
            if (JsonNode.Parse(targetConfigJson) is not JsonObject target)
            {
                return targetConfigJson;
            }

            // A credential that is not an object contributes nothing, so the target text is
            // returned verbatim rather than reserialized.
            if (JsonNode.Parse(credentialConfigJson) is not JsonObject credential)
            {
                return targetConfigJson;
            }

            foreach (var field in OverlayFields)
            {
                // The indexer yields null both for a missing key and for an explicit JSON null, so
                // both are skipped.
                var node = credential[field];
                if (node is null)
                {
                    continue;
                }

                // GetValue<string> throws on a number or boolean. That abandons the whole overlay
                // through the catch, including fields already copied, because only the untouched
                // input is returned there.
                var value = node.GetValue<string>();
                // Example: credential {"username":""} over target {"username":"ops"} leaves "ops"
                // in place.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // Assignment adds the key when the target lacks it and replaces it otherwise;
                // target keys outside the seven pass through.
                target[field] = value;
            }

            // The target is reserialized even when nothing was overlaid, so an indented input
            // comes back with its whitespace stripped.
            return target.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
        }
        catch
        {
            // A config the executor could not have used before either; never turn a cosmetic overlay into
            // a new failure mode.
            return targetConfigJson;
        }
    }
}
