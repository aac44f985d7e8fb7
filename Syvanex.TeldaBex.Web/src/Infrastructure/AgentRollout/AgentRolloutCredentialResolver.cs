/*
 * Turns a saved deployment credential into a plaintext username and password for pushing an agent.
 * The credential must be the Windows admin type. Its ConfigJson is parsed, the username and
 * protected password are read, and the password is unprotected with a fixed Data Protection
 * purpose string. Every failure along the way gives null instead of an exception.
 */
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.AgentRollout;

namespace Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;

/// <summary>
/// Bridges the gap between a saved <see cref="DeploymentCredential"/> (which stores its payload in a protected
/// <c>ConfigJson</c> string) and the transport's <see cref="AgentPushCredential"/> (plaintext). Only Windows credentials
/// are usable for pushing — other types aren't carriers for an agent installer.
/// </summary>
public static class AgentRolloutCredentialResolver {
    /// <summary>Returns null if the credential can't be unprotected (corrupted ConfigJson, DataProtection key rotation) or isn't a Windows-admin credential.</summary>
    public static AgentPushCredential? DecryptSaved(DeploymentCredential? saved, IDataProtectionProvider dp) {
        // Any other credential type, or a missing credential, yields null before any parsing is
        // done.
        if (saved is null || saved.CredentialType != DeploymentCredentialType.WindowsAdmin) {
            return null;
        }
        try {
            using var doc = System.Text.Json.JsonDocument.Parse(saved.ConfigJson);
            var root = doc.RootElement;
            var username = Read(root, "username");
            var encryptedPassword = Read(root, "encryptedPassword");
            // Both fields must be present as JSON strings and not blank; a numeric or missing
            // "encryptedPassword" stops here.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(encryptedPassword)) {
                return null;
            }
            // The purpose string must match the one used when the password was protected, or
            // Unprotect throws and the catch below returns null.
            var protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
            return new AgentPushCredential(username, protector.Unprotect(encryptedPassword));
        }
        catch {
            // This also catches invalid JSON and a root that is not a JSON object, because
            // EnumerateObject throws on non-object roots.
            return null;
        }
    }

    private static string? Read(System.Text.Json.JsonElement root, string name) {
        // Matches the name case-insensitively and takes the first hit, so "Username" and
        // "USERNAME" both count. If nothing matches, FirstOrDefault returns a default property
        // whose value kind is Undefined, and the method returns null.
        var prop = root.EnumerateObject().FirstOrDefault(p => p.NameEquals(name) || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        return prop.Value.ValueKind == System.Text.Json.JsonValueKind.String ? prop.Value.GetString() : null;
    }
}
