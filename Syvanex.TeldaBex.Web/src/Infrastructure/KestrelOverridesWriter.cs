/*
 * Builds a JSON document of Kestrel endpoint URLs, HSTS options and a TLS-certificate description
 * from saved server settings. It writes the document to the given path through a temporary file
 * that is then moved over the target. A port of zero or less leaves that endpoint out. The
 * certificate section is filled only when HTTPS is on and the chosen source has what it needs;
 * otherwise TlsCertificate is written as an empty object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Writes the Kestrel endpoint, HSTS and TLS-certificate overrides file the
/// console loads.
/// </summary>
public static class KestrelOverridesWriter
{
    public static void Write(KestrelServerSettings s, string serverFqdn, string path)
    {
        var endpoints = new JsonObject();
        if (s.HttpPort > 0)
        {
            endpoints["Http"] = new JsonObject { ["Url"] = $"http://0.0.0.0:{s.HttpPort}" };
        }

        JsonObject? tlsCert = null;
        if (s.HttpsPort > 0)
        {
            endpoints["Https"] = new JsonObject { ["Url"] = $"https://0.0.0.0:{s.HttpsPort}" };

            var storeLocation = string.IsNullOrWhiteSpace(s.CertStoreLocation) ? "LocalMachine" : s.CertStoreLocation;
            // Covers every TlsCertSource whose numeric value lies from SelfSigned to Deployment
            // inclusive. The File and Store branches below are reached only for values outside
            // that range, so reordering the enum changes which branch a source takes.
            if (s.TlsCertSource is >= TlsCertSource.SelfSigned and <= TlsCertSource.Deployment)
            {
                tlsCert = new JsonObject
                {
                    ["Source"] = s.TlsCertSource.ToString(),
                    ["Location"] = storeLocation,
                };
                // The FQDN is added only for self-signed certificates and only when one is known.
                if (s.TlsCertSource == TlsCertSource.SelfSigned && !string.IsNullOrWhiteSpace(serverFqdn))
                {
                    tlsCert["SelfSignedFqdn"] = serverFqdn;
                }
            }
            else if (s.TlsCertSource == TlsCertSource.File && !string.IsNullOrWhiteSpace(s.CertFilePath))
            {
                // A missing key path or password is written as an empty string rather than left
                // out.
                tlsCert = new JsonObject
                {
                    ["Source"] = "File",
                    ["Path"] = s.CertFilePath,
                    ["KeyPath"] = s.KeyFilePath ?? string.Empty,
                    ["Password"] = s.CertFilePassword ?? string.Empty,
                };
            }
            else if (s.TlsCertSource == TlsCertSource.Store && !string.IsNullOrWhiteSpace(s.CertThumbprint))
            {
                tlsCert = new JsonObject
                {
                    ["Source"] = "Store",
                    ["Thumbprint"] = s.CertThumbprint.Replace(" ", "").ToUpperInvariant(),
                    ["Location"] = storeLocation,
                };
            }
        }

        var web = new JsonObject
        {
            ["HstsEnabled"] = s.HstsEnabled,
            ["HstsMaxAgeDays"] = s.HstsMaxAgeDays,
        };

        var root = new JsonObject
        {
            ["Kestrel"] = new JsonObject { ["Endpoints"] = endpoints },
            ["TeldaBex"] = new JsonObject { ["Web"] = web, ["TlsCertificate"] = tlsCert ?? new JsonObject() },
        };

        // The temporary file sits beside the target, and the move with overwrite replaces the
        // target in one step. A reader of the path sees either the old file or the complete new
        // one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}
