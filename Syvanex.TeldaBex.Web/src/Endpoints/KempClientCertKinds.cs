/*
 * Keeps a LoadMaster target's client certificate across an edit. Detect reads the encrypted PFX
 * and its password from the stored config; StampEncryptedPfxKinds writes them onto the new config
 * when that config arrived without a PFX (the edit form need not send the certificate again).
 * Both values are already data-protected, so they are copied as they are.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal static class KempClientCertKinds
{
    /// <summary>The encrypted client-certificate material of a stored LoadMaster config.</summary>
    internal sealed record StoredClientCert(string EncryptedClientCertPfx, string? EncryptedClientCertPassword);

    /// <summary>The stored client certificate, or null when the config carries none.</summary>
    public static StoredClientCert? Detect(string configJson)
    {
        var stored = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(configJson);
        return string.IsNullOrWhiteSpace(stored.EncryptedClientCertPfx)
            ? null
            : new StoredClientCert(stored.EncryptedClientCertPfx, stored.EncryptedClientCertPassword);
    }

    /// <summary>
    /// Puts the stored client certificate back onto a config without a PFX; a config that carries
    /// its own PFX is returned unchanged.
    /// </summary>
    public static string StampEncryptedPfxKinds(string configJson, StoredClientCert kinds)
    {
        var lm = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(configJson);
        if (!string.IsNullOrWhiteSpace(lm.EncryptedClientCertPfx)) return configJson;
        return DeploymentConfigSerializer.Serialize(lm with
        {
            EncryptedClientCertPfx = kinds.EncryptedClientCertPfx,
            EncryptedClientCertPassword = kinds.EncryptedClientCertPassword,
        });
    }
}
