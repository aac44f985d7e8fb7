/*
 * Deploys a renewed certificate, private key included, to an appliance through HTTPS REST calls,
 * and is picked as an IDeploymentExecutor by its target type. ExecuteAsync reads the target's JSON
 * config, decrypts the stored password and authenticates, then runs a fixed order: release and
 * delete any existing copy, snapshot the store's serials, import the PFX, assign the selected
 * ports, confirm by reading back, and upload the chain to the intermediate store. The certificate
 * is located by identifiers taken from the PFX (the colon-joined serial plus SHA-256 and SHA-1
 * fingerprints). These are matched against listing keys exactly first, then in a normalised hex
 * form. Appliance documents are edited as JsonObject trees and written back whole, and every
 * failure comes back as an ExecutorResult message, never as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to an Ivanti Connect Secure appliance over its REST API.
/// Any existing copy of the certificate is released from its interfaces and
/// deleted, the PFX is imported into the device-certificate store, the new
/// certificate is assigned to the selected internal, external, management or
/// virtual ports, the assignment is confirmed by reading the certificate back,
/// and the chain is uploaded to the intermediate store.
/// </summary>
internal sealed class IvantiConnectSecureExecutor : IDeploymentExecutor
{
    /// <summary>
    /// Literal names written into, and compared against, the port lists to stand for the physical
    /// ports. Comparison is ordinal, so the appliance must return exactly this spelling for a
    /// binding to count as confirmed.
    /// </summary>
    internal const string PhysicalInternalPort = "<Internal Port>";
    internal const string PhysicalExternalPort = "<External Port>";

    /// <summary>
    /// Lets the caller choose this executor for targets of this type.
    /// </summary>
    public DeploymentTargetType TargetType => DeploymentTargetType.IvantiConnectSecure;

    /// <summary>
    /// Protector under a fixed purpose string. Unprotect only succeeds on payloads protected under
    /// the same purpose, so a change to that string makes every stored password unreadable.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ILogger<IvantiConnectSecureExecutor> _logger;

    public IvantiConnectSecureExecutor(IDataProtectionProvider dp,
        ILogger<IvantiConnectSecureExecutor> logger)
    {
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material,
        CancellationToken ct = default)
    {
        IvantiConnectSecureDeploymentConfig cfg;
        try
        {
            // Any parse or migration exception becomes a failed result, so a broken config never
            // reaches the network code.
            cfg = DeploymentConfigSerializer.Deserialize<IvantiConnectSecureDeploymentConfig>(target.ConfigJson)
                    .MigrateLegacyPortNames();
        }
        catch (Exception ex)
        {
            return Fail("Invalid config JSON: " + ex.Message);
        }

        // The import needs the private key, so a certificate without PFX bytes is stopped before
        // any request is sent.
        if (material.PfxBytes == null || material.PfxBytes.Length == 0)
            return Fail("No PFX available — Ivanti deployment requires the private key, which is only held for ACME/public certificates.");

        // Checked before any call to the appliance, so nothing is deleted or imported when the
        // port-assignment step would have nothing to write.
        if (!cfg.HasAnyBindTarget)
            return Fail("No interface is selected, so the certificate would be imported but pinned to nothing — the " +
                        "appliance would keep serving its current certificate. Select at least one interface " +
                        "(internal, external or management), or a virtual port.");

        string password;
        // A password that cannot be decrypted, for example one protected under another key ring,
        // ends the run before any HTTP call.
        try { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail("Could not decrypt the appliance password: " + ex.Message); }

        // Both values are read from the PFX before any request is sent. ReadSerialNumber yields ""
        // when the PFX cannot be loaded, and ReadIdentifiers then returns only the fingerprints,
        // or nothing at all.
        var baseUrl = $"https://{cfg.Host}:{cfg.Port}";
        // Device certificates are keyed by serial number: GET/DELETE/PUT all
        // address the certificate at /device-certificate/{serial}.
        // The thumbprint forms are a fallback in case this build keys by thumbprint.
        var serial = ReadSerialNumber(material.PfxBytes, material.PfxPassword);
        var ids    = ReadIdentifiers(material.PfxBytes, material.PfxPassword, serial);

        try
        {
            // One handler and client carry the authenticated session through every later call in
            // this run.
            var handler = new HttpClientHandler();
            if (cfg.SkipTlsVerification)
                handler.ServerCertificateCustomValidationCallback =
                    static (_, _, _, _) => true;

            using var client = new HttpClient(handler);
            // The configured timeout is forced into 30–600 seconds: 10 becomes 30, 900 becomes
            // 600, and 120 stays 120.
            client.Timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSeconds, 30, 600));

            // A non-null return is the error text to report. Null means the client is ready for
            // the API calls that follow.
            var authErr = await IvantiRestAuth.AuthenticateAsync(client, cfg, password, ct);
            if (authErr != null) return Fail(authErr);

            // Release the bindings this certificate's previous copy holds, then
            // delete that copy, then import and bind the new one.
            var (removal, removalDiag) = await RemoveExistingAsync(client, baseUrl, serial, ids, ct);

            // The record set before the import, so the assignment step can tell
            // which record the import created.
            var serialsBefore = await ListSerialsAsync(client, baseUrl, ct);

            // The removal result does not gate the import. A failed removal only shows up if the
            // import then reports a duplicate, and its message and diagnostics are quoted in that
            // case.
            var (imported, importStatus, importBody) = await ImportAsync(client, baseUrl, cfg, material, ct);
            if (!imported)
            {
                // A 403 here comes after authentication has already succeeded, which
                // DescribeForbidden's wording relies on.
                if (importStatus == HttpStatusCode.Forbidden)
                    return Fail(DescribeForbidden(cfg, importBody));
                // The pre-import deletion did not take, so the import hit the
                // existing copy.
                if (importBody.Contains("Duplicate Device Certificate", StringComparison.OrdinalIgnoreCase))
                    return Fail("Ivanti already holds this certificate and it could not be removed first, so the pin " +
                                "could not be applied. " + removal + " " + removalDiag +
                                " Remove the existing copy under System → Configuration → Certificates → " +
                                "Device Certificates and retry.");
                // These phrases are matched in the response body case-insensitively. The import
                // carries no interface fields, so the message tells the operator to free the port
                // by hand.
                if (importBody.Contains("Invalid interfaces", StringComparison.OrdinalIgnoreCase)
                    || importBody.Contains("already in use", StringComparison.OrdinalIgnoreCase))
                    return Fail("Ivanti refused the import with an interface/port complaint, although the import " +
                                "request carries no interface selection at all: " + Truncate(importBody, 200) +
                                ". This firmware appears to assign interfaces at import time. Free the port on " +
                                "the appliance (System → Configuration → Certificates → Device Certificates) and retry.");

                // Catch-all failure for any other refusal, with the status code and the first 400
                // characters of the body.
                return Fail($"Ivanti certificate import failed (HTTP {(int)importStatus}): {Truncate(importBody, 400)}");
            }

            // The serial list taken before the import lets the assignment find the new record when
            // none of our identifiers match a listed key.
            var (assigned, assignDetail) = await AssignInterfacesAsync(client, baseUrl, cfg, serial, ids, serialsBefore, ct);
            if (!assigned)
                return Fail($"The certificate WAS imported onto {cfg.Host} (serial {serial}), but assigning " +
                            $"it to {DescribeSelection(cfg)} failed, so the appliance is still serving its " +
                            $"previous certificate. {assignDetail} Assign it under System → Configuration → " +
                            $"Certificates → Device Certificates and the deployment is complete.");

            // The chain upload never fails the deployment. Its outcome only becomes text in the
            // success message, and "" means there is nothing to report.
            var chainNote = await UploadChainCertificatesAsync(client, baseUrl, material, ct);

            _logger.LogInformation(
                "Ivanti deployment to {Host} succeeded: imported and assigned to {Selection} (serial {Serial}).",
                cfg.Host, DescribeSelection(cfg), serial);

            // TrimEnd drops the trailing space left when the chain note is empty.
            return new ExecutorResult(true, null,
                $"Imported and assigned to {DescribeSelection(cfg)} on {cfg.Host} " +
                $"(serial {serial}). {assignDetail} {removal} {chainNote}".TrimEnd());
        }
        catch (Exception ex)
        {
            // cfg is always assigned here, because every exit before the try returns early.
            _logger.LogError(ex, "Ivanti Connect Secure deployment to {Host} failed", cfg.Host);
            return Fail("Ivanti deployment failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Uploads the PFX into the device-certificate store. The import carries no
    /// interface selection; binding is a separate write.
    /// </summary>
    private static async Task<(bool imported, HttpStatusCode status, string body)> ImportAsync(
        HttpClient client, string baseUrl, IvantiConnectSecureDeploymentConfig cfg, CertMaterial material, CancellationToken ct)
    {
        // Yields the PFX bytes together with the password they are protected with, and both go
        // into the JSON body. The message is the failure text passed in for the case of no usable
        // key material.
        var pfxBytes = DeploymentPfx.BuildPasswordProtected(material, out var pfxPassword,
            "No PFX available - Ivanti deployment requires the private key, which is only held for ACME/public certificates.");
        var body = new Dictionary<string, object?>
        {
            ["cert"]     = Convert.ToBase64String(pfxBytes),
            ["password"] = pfxPassword,
        };

        // The import posts to this path, not to the configuration collection that the listing and
        // node reads use.
        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"{baseUrl}/api/v1/system/certificates/device-certificates");
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var resp    = await client.SendAsync(req, ct);
        var       respBody = await resp.Content.ReadAsStringAsync(ct);
        // Never throws on a non-success status. The caller sorts the failure from the status and
        // the raw body.
        return (resp.IsSuccessStatusCode, resp.StatusCode, respBody);
    }

    /// <summary>
    /// Moves any of the configured ports that some OTHER device certificate already
    /// holds onto this one. Only the colliding names are stripped from the other
    /// certificate; ports it holds that are not managed here stay bound to it.
    /// </summary>
    private async Task ReleaseClaimedPortsFromOthersAsync(HttpClient client, string baseUrl,
        IvantiConnectSecureDeploymentConfig cfg, string ourSerial, CancellationToken ct)
    {
        try
        {
            // Any failure to list means no other certificate is touched. The later assignment then
            // reports whatever conflict is left.
            using var list = await client.GetAsync(CertificateCollectionUrl(baseUrl), ct);
            if (!list.IsSuccessStatusCode) return;
            var serials = ParseSerials(await list.Content.ReadAsStringAsync(ct));

            // Our own record is skipped case-insensitively, so its ports are never stripped here.
            foreach (var other in serials.Where(s => !string.Equals(s, ourSerial, StringComparison.OrdinalIgnoreCase)))
            {
                var url = CertificateNodeUrl(baseUrl, other);
                using var read = await client.GetAsync(url, ct);
                if (!read.IsSuccessStatusCode) continue;

                // null means this certificate holds none of our ports, or its document could not
                // be parsed. Either way no PUT is sent.
                var updated = ReleaseClaimedPorts(await read.Content.ReadAsStringAsync(ct), cfg);
                if (updated == null) continue;

                using var write = new HttpRequestMessage(HttpMethod.Put, url);
                write.Content = new StringContent(updated, Encoding.UTF8, "application/json");
                // The PUT's status is only logged, never checked. The read-back after the
                // assignment is what decides success.
                using var resp = await client.SendAsync(write, ct);
                _logger.LogInformation("Ivanti: released {Selection} from device certificate {Serial} (HTTP {Status}) before " +
                    "assigning the renewed certificate.", DescribeSelection(cfg), other, (int)resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // Best-effort: if this fails, the assignment itself will still fail
            // and report the real error.
            _logger.LogDebug(ex, "Ivanti: could not release claimed ports from other device certificates");
        }
    }

    /// <summary>
    /// Removes, from another certificate document, any of OUR managed selections it holds
    /// so the renewed certificate can be assigned. Returns null when nothing needs changing.
    /// Everything else in the document is round-tripped as returned.
    /// </summary>
    internal static string? ReleaseClaimedPorts(string documentJson, IvantiConnectSecureDeploymentConfig cfg)
    {
        try
        {
            // A body that is not a JSON object counts as nothing to release.
            if (JsonNode.Parse(documentJson) is not JsonObject root) return null;

            var changed = false;

            // The management flag is cleared only when we are about to claim it and the other
            // certificate holds it; a string or a boolean true both match.
            if (cfg.BindManagementInterface &&
                string.Equals(root["management-port"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
            {
                root["management-port"] = "false";
                changed = true;
            }

            // The names this deployment will bind, compared ordinally with trimmed virtual names.
            // Example: internal plus virtual " vp1 " gives {"<Internal Port>", "vp1"}.
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            if (cfg.BindInternalInterface) claimed.Add(PhysicalInternalPort);
            if (cfg.BindExternalInterface) claimed.Add(PhysicalExternalPort);
            foreach (var v in cfg.VirtualPorts.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()))
                claimed.Add(v);

            foreach (var (parentName, childName) in new[]
                     {
                         ("internal-ports", "internal-port"),
                         ("external-ports", "external-port"),
                     })
            {
                // PortNames returns a set, so repeated names in the appliance's list collapse
                // before the comparison.
                var names = PortNames(root, parentName, childName);
                var remaining = names.Where(n => !claimed.Contains(n)).ToArray();
                // Equal counts mean none of this holder's names are claimed. The holder is left
                // exactly as returned.
                if (remaining.Length == names.Count) continue;

                // Write back only the ports that survive the release.
                root[parentName] = PortArray(childName, null, remaining);
                changed = true;
            }

            if (!changed) return null;

            // The certificate body is dropped only when something changed, so the PUT carries just
            // the port fields and the metadata as read.
            root.Remove("cert-pem");

            return root.ToJsonString();
        }
        catch
        {
            // Parse failures also return null, so the caller skips that certificate rather than
            // writing a partial document.
            return null;
        }
    }

    /// <summary>
    /// Serials together with the listing's status and body, so a miss can say what
    /// the appliance answered with.
    /// </summary>
    private static async Task<(string status, string body, List<string> serials)> ListSerialsDetailAsync(
        HttpClient client, string baseUrl, CancellationToken ct)
    {
        // Unlike ListSerialsAsync, this keeps the status text and raw body on failure, so
        // RemoveExistingAsync can quote them.
        try
        {
            using var list = await client.GetAsync(CertificateCollectionUrl(baseUrl), ct);
            var body = await list.Content.ReadAsStringAsync(ct);
            // A non-success status still returns its body, but with an empty serial list.
            return ($"HTTP {(int)list.StatusCode}", body,
                    list.IsSuccessStatusCode ? ParseSerials(body) : new List<string>());
        }
        catch (Exception ex)
        {
            // The status slot then holds the exception text, so the diagnostic reads "answered an
            // error (…)".
            return ($"an error ({ex.Message})", "", new List<string>());
        }
    }

    /// <summary>The serial numbers the appliance currently holds in its
    /// device-certificate store; empty when the listing cannot be read.</summary>
    private static async Task<List<string>> ListSerialsAsync(HttpClient client, string baseUrl, CancellationToken ct)
    {
        try
        {
            using var list = await client.GetAsync(CertificateCollectionUrl(baseUrl), ct);
            // Any failure, HTTP or exception, yields an empty list. Callers read that as "no
            // records".
            return list.IsSuccessStatusCode ? ParseSerials(await list.Content.ReadAsStringAsync(ct)) : new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Canonical form of a serial number: hex digits only, upper case, without
    /// leading zeros.
    /// </summary>
    internal static string NormaliseSerial(string? serial) =>
        new string((serial ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant().TrimStart('0');

    /// <summary>
    /// Single-identifier form, wrapped as a one-item collection.
    /// </summary>
    internal static string? MatchApplianceSerial(string ours, IReadOnlyCollection<string> listed)
        => MatchApplianceSerial(new[] { ours }, listed);

    /// <summary>
    /// Like <see cref="MatchApplianceSerial(string, IReadOnlyCollection{string})"/>,
    /// but takes every identifier shape this certificate can be presented under.
    /// Exact matches are tried before normalised ones.
    /// </summary>
    internal static string? MatchApplianceSerial(IReadOnlyCollection<string> ours, IReadOnlyCollection<string> listed)
    {
        // Pass one is exact ordinal equality across every identifier, so an exact serial match
        // wins over a normalised fingerprint match.
        foreach (var serial in ours)
            if (listed.Contains(serial, StringComparer.Ordinal)) return serial;

        foreach (var serial in ours)
        {
            // Example: "00:B7:C3" normalises to "B7C3", which matches a listed "b7c3" or "00B7C3".
            // Fingerprints normalise the same way, with their colons stripped.
            var want = NormaliseSerial(serial);
            // An identifier with no hex digits, or only zeros, normalises to empty and is never
            // used for matching.
            if (want.Length == 0) continue;
            var match = listed.FirstOrDefault(s => NormaliseSerial(s) == want);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Single-identifier form, wrapped as a one-item collection.
    /// </summary>
    internal static string ResolveApplianceSerial(string ours, IReadOnlyCollection<string> listed, IReadOnlyCollection<string> before)
        => ResolveApplianceSerial(new[] { ours }, listed, before);

    /// <summary>
    /// The serial the appliance recorded for the imported certificate: a listed
    /// serial matching one of ours, otherwise the single record the import added,
    /// otherwise our own serial.
    /// </summary>
    internal static string ResolveApplianceSerial(
        IReadOnlyCollection<string> ours, IReadOnlyCollection<string> listed, IReadOnlyCollection<string> before)
    {
        // The fallback is the first identifier, which ReadIdentifiers puts as the serial when one
        // was read.
        var ourSerial = ours.FirstOrDefault() ?? "";
        // An empty listing, which is also what an unreadable one gives, falls straight back to our
        // own serial.
        if (listed.Count == 0) return ourSerial;

        var match = MatchApplianceSerial(ours, listed);
        if (match != null) return match;

        // Example: before [A, B] and listed [A, B, X] with no identifier match gives X. Two or
        // more new records are ambiguous and fall back to our serial.
        var added = listed.Where(s => !before.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
        return added.Count == 1 ? added[0] : ourSerial;
    }

    /// <summary>
    /// Serials from the device-certificates listing, taken from each row's "href"
    /// or, failing that, its "serial-number".
    /// </summary>
    internal static System.Collections.Generic.List<string> ParseSerials(string listingJson)
    {
        var result = new System.Collections.Generic.List<string>();
        try
        {
            // Rows are expected under "device-certificate". Any other shape gives an empty list.
            if (JsonNode.Parse(listingJson) is not JsonObject doc) return result;
            if (doc["device-certificate"] is not JsonArray arr) return result;
            foreach (var item in arr)
            {
                // The href key wins over the serial-number field. Example:
                // ".../device-certificate/B7%3AC3?x=1" yields "B7:C3".
                var serial = KeyFromHref(item?["href"]?.ToString(), "/device-certificate/");
                if (serial == null)
                {
                    var direct = item?["serial-number"]?.ToString();
                    if (!string.IsNullOrEmpty(direct)) serial = direct;
                }
                // Rows with neither key are skipped silently.
                if (serial != null) result.Add(serial);
            }
        }
        catch
        {
        }
        // A parse error partway through still returns the rows collected before it.
        return result;
    }

    /// <summary>
    /// The URL-decoded store key that follows the given marker in a listing row's
    /// href; null if the marker is absent or nothing follows it.
    /// </summary>
    private static string? KeyFromHref(string? href, string marker = "/device-certificate/")
    {
        if (string.IsNullOrEmpty(href)) return null;
        // The last occurrence is used, so an earlier path segment with the same text does not cut
        // the key short.
        var start = href.LastIndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return null;
        // Anything after a query or fragment marker is dropped before decoding.
        var rest = href[(start + marker.Length)..].Split('?', '#')[0];
        var key = Uri.UnescapeDataString(rest);
        // A marker at the very end of the href gives an empty key, reported as null.
        return key.Length > 0 ? key : null;
    }

    /// <summary>
    /// The serial plus the SHA-256 and SHA-1 fingerprints as ':'-joined hex octets.
    /// </summary>
    private static List<string> ReadIdentifiers(byte[] pfxBytes, string pfxPassword, string serial)
    {
        // Each byte becomes two upper-case hex digits. Bytes 0x0A and 0xFF become "0A:FF".
        string Colon(byte[] d) => string.Join(":", d.Select(x => x.ToString("X2")));

        var ids = new List<string>();
        // The serial goes first, so ResolveApplianceSerial falls back to it.
        if (!string.IsNullOrWhiteSpace(serial)) ids.Add(serial);
        try
        {
            // EphemeralKeySet loads the key only in memory and only to hash the certificate. The
            // caller's PfxPassword must open this PFX.
            using var c = X509CertificateLoader.LoadPkcs12(pfxBytes, pfxPassword, X509KeyStorageFlags.EphemeralKeySet);
            ids.Add(Colon(c.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)));
            ids.Add(Colon(c.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA1)));
        }
        catch { }
        // Load errors leave just the serial in the list, or an empty list. Callers then substitute
        // the bare serial.
        return ids;
    }

    // The route for the device-certificate store:
    // GET/DELETE/PUT /device-certificates/device-certificate/{serial}.
    private static string CertificateCollectionUrl(string baseUrl)
    {
        // Used for listing, reading, writing and deleting device certificates. The import posts to
        // a different path.
        return $"{baseUrl}/api/v1/configuration/system/configuration/certificates/device-certificates";
    }
    private static string CertificateNodeUrl(string baseUrl, string serial)
    {
        // The serial is escaped, so colons go out as %3A. KeyFromHref unescapes listing keys, so
        // keys round-trip.
        return $"{CertificateCollectionUrl(baseUrl)}/device-certificate/{Uri.EscapeDataString(serial)}";
    }

    /// <summary>
    /// Removes any existing copy of this certificate from the device-certificate
    /// store before it is re-imported, so a repeat deployment replaces the
    /// certificate rather than being refused as a duplicate. The copy's port
    /// assignments are cleared first, because deleting a certificate that is
    /// still bound is refused.
    ///
    /// The returned message is appended onto the deployment's result, so what
    /// actually happened to the copy is recorded rather than assumed.
    /// </summary>
    private async Task<(string Message, string Diagnostics)> RemoveExistingAsync(
        HttpClient client, string baseUrl, string serial, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // Without a serial no copy is looked for. The empty message leaves the success text
        // unchanged.
        if (string.IsNullOrWhiteSpace(serial))
            return ("", "The certificate's serial number could not be read, so no existing copy could be looked for.");

        var (status, body, serials) = await ListSerialsDetailAsync(client, baseUrl, ct);
        // A match replaces our serial with the spelling the appliance lists, so the node URL hits
        // its record.
        var matched = MatchApplianceSerial(ids.Count > 0 ? ids : new[] { serial }, serials);
        var diag = $"Looked for serial {serial}; the appliance's certificate list answered {status} with " +
                   (serials.Count > 0
                       ? $"{serials.Count} certificate(s): {string.Join(", ", serials)}."
                       : "no certificate serials it could read (response: " + Truncate(body, 300) + ").");
        if (matched != null) serial = matched;

        var url = CertificateNodeUrl(baseUrl, serial);

        try
        {
            using var existing = await client.GetAsync(url, ct);
            // A failed read is taken as "no existing copy". The empty message means nothing is
            // reported as replaced.
            if (!existing.IsSuccessStatusCode)
                return ("", diag + $" Reading {serial} answered HTTP {(int)existing.StatusCode}.");

            var doc = await existing.Content.ReadAsStringAsync(ct);

            // Clear the port assignments first. Deleting a certificate is refused while
            // it still records those ports as bound.
            var unbindNote = "";
            // null means the document could not be parsed. The unbind PUT is then skipped and the
            // delete is tried directly.
            var cleared = ClearPortAssignments(doc);
            if (cleared != null)
            {
                using var unbind = new HttpRequestMessage(HttpMethod.Put, url);
                unbind.Content = new StringContent(cleared, Encoding.UTF8, "application/json");
                using var unbound = await client.SendAsync(unbind, ct);
                // A failed unbind does not stop the delete. Its response is only kept for the
                // diagnostics if the delete fails too.
                if (!unbound.IsSuccessStatusCode)
                {
                    var ubody = await unbound.Content.ReadAsStringAsync(ct);
                    unbindNote = $" Releasing its interfaces answered HTTP {(int)unbound.StatusCode}: " +
                                 Truncate(ubody, 200) + ".";
                }
            }

            using var del = await client.DeleteAsync(url, ct);
            // On success the diagnostics are dropped, since they only help explain a failure.
            if (del.IsSuccessStatusCode)
                return ("Replaced the existing copy of this certificate on the appliance.", "");

            var dbody = await del.Content.ReadAsStringAsync(ct);
            return ("An existing copy of this certificate could not be removed first.",
                    diag + unbindNote + $" Deleting {serial} answered HTTP {(int)del.StatusCode}: " +
                    Truncate(dbody, 200) + ".");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ivanti: could not remove the existing copy of serial {Serial}", serial);
            // Exceptions here never abort the deployment. The import that follows decides the
            // outcome.
            return ("", diag + " Removing it failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the flags and port lists from an existing copy's document, so the
    /// appliance will allow it to be deleted. Returns null if it cannot be parsed.
    /// </summary>
    private static string? ClearPortAssignments(string documentJson)
    {
        try
        {
            if (JsonNode.Parse(documentJson) is not JsonObject root) return null;
            // The certificate body is removed so the PUT carries only metadata and the cleared
            // port fields.
            root.Remove("cert-pem");
            root["management-port"] = "false";
            // Null children mean no ports. PortArray writes the same shape when no name is left.
            root["internal-ports"]  = new JsonObject { ["internal-port"] = null };
            root["external-ports"]  = new JsonObject { ["external-port"] = null };
            return root.ToJsonString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The leaf certificate's serial number; empty string when the PFX
    /// cannot be loaded.</summary>
    private static string ReadSerialNumber(byte[] pfxBytes, string pfxPassword)
    {
        try
        {
            // Key material is held only in memory, and only long enough to read the serial.
            using var c = X509CertificateLoader.LoadPkcs12(pfxBytes, pfxPassword, X509KeyStorageFlags.EphemeralKeySet);
            return ReadSerialNumber(c);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Serial as two hex digits per octet joined with ':'.
    /// </summary>
    internal static string ReadSerialNumber(X509Certificate2 cert)
    {
        var hex = cert.SerialNumber; // hex string, e.g. "00B7C3..." for a positive leading octet
        if (string.IsNullOrEmpty(hex)) return "";

        // An odd-length hex string gets a leading zero so it splits into whole octets. "1A2B3"
        // becomes "01A2B3" and then "01:A2:B3".
        if (hex.Length % 2 == 1) hex = "0" + hex;
        // Only one leading "00" pair is removed. "00B7C3" becomes "B7:C3", while a lone "00" stays
        // as "00".
        if (hex.Length > 2 && hex.StartsWith("00", StringComparison.Ordinal))
            hex = hex[2..]; // drop one redundant leading zero octet

        // Pairs are joined with ':', giving the same shape as the fingerprints from
        // ReadIdentifiers.
        return string.Join(":", Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Intermediate certificate upload
    // ─────────────────────────────────────────────────────────────────────────

    internal static List<X509Certificate2> CollectChainAndRootInUploadOrder(CertMaterial material)
    {
        var certs = new List<X509Certificate2>();
        try
        {
            // The chain PEM may hold several certificates. All of them are imported in the order
            // they appear.
            if (!string.IsNullOrWhiteSpace(material.ChainPem))
            {
                var col = new X509Certificate2Collection();
                col.ImportFromPem(material.ChainPem.AsSpan());
                certs.AddRange(col.Cast<X509Certificate2>());
            }
            var root = TryResolveRoot(material);
            // The root is added only if no chain certificate already has its thumbprint, so it is
            // never uploaded twice.
            if (root != null && !certs.Any(c => c.Thumbprint.Equals(root.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                certs.Add(root);
            else
                root?.Dispose();

            // Upload from the root downwards.
            certs.Reverse();
        }
        catch
        {
            // best-effort
        }
        // The caller owns and disposes every certificate returned.
        return certs;
    }

    private async Task<string> UploadChainCertificatesAsync(
        HttpClient client, string baseUrl, CertMaterial material, CancellationToken ct)
    {
        // An empty list, from no chain and no root or from a collection failure, means nothing is
        // uploaded and nothing is reported.
        var toUpload = CollectChainAndRootInUploadOrder(material);
        if (toUpload.Count == 0) return "";

        // When the listing fails, the key set is empty and every certificate is POSTed. A
        // duplicate reply still counts as success below.
        var (existing, existingFields) = await ListIntermediateKeysAsync(client, baseUrl, ct);
        var added = new List<string>();
        var failed = new List<string>();
        // The identifier shapes tried for each POST; a refused shape is retried
        // with the next one instead of failing the deployment.
        var shapes = new List<string> { "serial", "sha256", "sha1", "serial+sha256" };

        foreach (var cert in toUpload)
        {
            try
            {
                var serial = ReadSerialNumber(cert);
                var sha256 = ColonHex(cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256));
                var sha1   = ColonHex(cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA1));

                // Both sides are normalised, so a listed "B7C3" matches our "B7:C3" or a
                // colon-joined fingerprint. Such certificates are skipped and still disposed in
                // finally.
                if (new[] { serial, sha256, sha1 }.Any(id => !string.IsNullOrEmpty(id) && existing.Contains(NormaliseSerial(id))))
                    continue;

                // The PEM text itself is base64-encoded again for the cert-pem field.
                var pem = Convert.ToBase64String(Encoding.ASCII.GetBytes(cert.ExportCertificatePem()));
                var errors = new List<string>();
                var done = false;
                // The loop runs over a copy because the list is reordered when a shape succeeds.
                foreach (var shape in shapes.ToList())
                {
                    var body = new Dictionary<string, object?> { ["cert-pem"] = pem };
                    if (shape is "serial" or "serial+sha256") body["serial-number"] = serial;
                    if (shape is "sha256" or "serial+sha256") body["thumb-print"] = sha256;
                    if (shape == "sha1") body["thumb-print"] = sha1;

                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{baseUrl}/api/v1/configuration/system/configuration/certificates/device-intermediate-certificates/device-intermediate-certificate/");
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                    using var resp = await client.SendAsync(req, ct);
                    var respBody = await resp.Content.ReadAsStringAsync(ct);
                    // A copy already on the appliance counts as having it.
                    if (resp.IsSuccessStatusCode || respBody.Contains("uplicat", StringComparison.OrdinalIgnoreCase))
                    {
                        added.Add(cert.Subject ?? "");
                        shapes.Remove(shape);
                        // Example: if "serial" is refused and "sha256" accepted, the order becomes
                        // [sha256, serial, sha1, serial+sha256] for the remaining certificates.
                        shapes.Insert(0, shape); // prefer the shape that worked from here on
                        done = true;
                        break;
                    }
                    errors.Add($"{shape}: HTTP {(int)resp.StatusCode} {Truncate(respBody, 160)}");
                }

                // The failure entry keeps every shape's response plus the listing's field names,
                // so the accepted shape can be worked out from the note.
                if (!done)
                    failed.Add(cert.Subject + " (every identifier shape was refused - "
                               + string.Join(" | ", errors) + "; the store's listing carries: " + existingFields + ")");
            }
            catch (Exception ex)
            {
                failed.Add(cert.Subject + " (" + ex.Message + ")");
            }
            finally
            {
                // Runs for skipped, uploaded and failed certificates alike, so every collected
                // certificate is released exactly once.
                cert.Dispose();
            }
        }

        // Nothing to say when every certificate was already there.
        if (added.Count == 0 && failed.Count == 0) return "";

        // Certificates are named by Subject. Added and failed entries get separate sentences.
        var note = added.Count > 0
            ? "Uploaded to Intermediate Device CAs: " + string.Join("; ", added) + ". "
            : "";
        if (failed.Count > 0)
            note += "Could not upload the following to Intermediate Device CAs (unverified API — import manually " +
                    "under System → Configuration → Certificates → Device Certificates → Intermediate Device CAs if " +
                    "the appliance now warns of an incomplete chain): " + string.Join("; ", failed) + ".";
        return note;
    }

    /// <summary>Exposed internal for unit-testing.</summary>
    internal static X509Certificate2? TryResolveRoot(CertMaterial material)
    {
        // Root lookup is left entirely to ChainRootResolver. A null root simply means only the
        // chain PEM is uploaded.
        return ChainRootResolver.TryResolveRoot(material);
    }

    /// <summary>
    /// Normalised serial numbers and thumb-prints the appliance already holds in its
    /// intermediate store, so a certificate it already has is skipped rather
    /// than re-POSTed, plus the field names the listing carries for diagnostics.
    /// </summary>
    private static async Task<(HashSet<string> keys, string fields)> ListIntermediateKeysAsync(
        HttpClient client, string baseUrl, CancellationToken ct)
    {
        var none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var resp = await client.GetAsync(
                $"{baseUrl}/api/v1/configuration/system/configuration/certificates/device-intermediate-certificates", ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Returns the status text in place of field names, so the failure note says why
            // nothing could be compared.
            if (!resp.IsSuccessStatusCode) return (none, $"HTTP {(int)resp.StatusCode}");

            // Listing keys are stored in normalised form, matching how candidate identifiers are
            // normalised before the lookup.
            return (new HashSet<string>(
                       ParseIntermediateSerials(body).Select(NormaliseSerial),
                       StringComparer.OrdinalIgnoreCase),
                   DescribeListingFields(body));
        }
        catch (Exception ex) { return (none, "an error (" + ex.Message + ")"); }
    }

    /// <summary>The names the listing's first row actually carries, so the next
    /// time the serial is not found the log shows what was looked for.</summary>
    internal static string DescribeListingFields(string listingJson)
    {
        try
        {
            // Only the first row is inspected. Example result: "href, serial-number, thumb-print".
            if (JsonNode.Parse(listingJson) is JsonObject doc
                && doc["device-intermediate-certificate"] is JsonArray arr && arr.Count > 0
                && arr[0] is JsonObject first)
                return string.Join(", ", first.Select(kv => kv.Key));
            return "no entries";
        }
        catch { return "unreadable"; }
    }

    /// <summary>
    /// Same encoding as the Colon helper in ReadIdentifiers, so fingerprints from both compare
    /// alike.
    /// </summary>
    private static string ColonHex(byte[] bytes) => string.Join(":", bytes.Select(b => b.ToString("X2")));

    /// <summary>
    /// Assigns the imported device certificate to the selected ports: resolves the
    /// serial the appliance recorded, frees the ports from other certificates,
    /// writes the selection back onto the certificate's own document and confirms
    /// it by reading the certificate back.
    /// </summary>
    private async Task<(bool ok, string detail)> AssignInterfacesAsync(HttpClient client, string baseUrl,
        IvantiConnectSecureDeploymentConfig cfg, string serial, IReadOnlyList<string> ids,
        IReadOnlyCollection<string> serialsBefore, CancellationToken ct)
    {
        // The listing is taken again after the import, so the new record can be told apart from
        // serialsBefore.
        var listed = await ListSerialsAsync(client, baseUrl, ct);
        serial = ResolveApplianceSerial(ids.Count > 0 ? ids : new[] { serial }, listed, serialsBefore);
        // Empty only when ResolveApplianceSerial found no match, no single new record and no own
        // serial to fall back to.
        if (string.IsNullOrWhiteSpace(serial))
            return (false, "The certificate's serial number could not be read, and the appliance keys its assignment " +
                           "record on the serial number, so there is nothing to address. The appliance lists: " +
                           (listed.Count == 0 ? "no certificates" : string.Join(", ", listed)) + ".");

        // Done before reading our document, so ports held elsewhere are freed before our PUT
        // claims them.
        await ReleaseClaimedPortsFromOthersAsync(client, baseUrl, cfg, serial, ct);

        var url = CertificateNodeUrl(baseUrl, serial);
        using var read = await client.GetAsync(url, ct);
        if (!read.IsSuccessStatusCode)
            return (false, $"The imported certificate could not be read back from the appliance " +
                           $"(HTTP {(int)read.StatusCode}, serial {serial}; the appliance lists: " +
                           $"{(listed.Count == 0 ? "no certificates" : string.Join(", ", listed))}), " +
                           "so it could not be assigned.");

        // Our own record is read first so the write carries every field the appliance returned,
        // changing only the port selection.
        var updated = BuildAssignedDocument(await read.Content.ReadAsStringAsync(ct), cfg);
        if (updated == null)
            return (false, "The appliance returned a device-certificate document that could not be parsed.");

        using var write = new HttpRequestMessage(HttpMethod.Put, url);
        write.Content = new StringContent(updated, Encoding.UTF8, "application/json");
        using var resp = await client.SendAsync(write, ct);
        var respBody = await resp.Content.ReadAsStringAsync(ct);
        // The body is checked for an "errors" key as well, since a success status alone does not
        // rule out a rejection.
        if (!resp.IsSuccessStatusCode || respBody.Contains("\"errors\"", StringComparison.OrdinalIgnoreCase))
        {
            // The hint appears only when virtual ports were requested, since physical names are
            // fixed constants.
            var hint = cfg.VirtualPorts.Count > 0
                ? " A virtual port name that does not exist on the appliance is the likeliest cause — use the " +
                  "target's \"Pull interfaces\" button to select from what it actually has."
                : "";
            return (false, $"The appliance rejected the assignment (HTTP {(int)resp.StatusCode}): {Truncate(respBody, 300)}.{hint}");
        }

        // The write's status alone proves nothing; reading back is the authoritative signal.
        using var confirm = await client.GetAsync(url, ct);
        // A failed read-back fails the assignment even though the write was accepted.
        if (!confirm.IsSuccessStatusCode)
            return (false, $"The assignment could not be confirmed — reading the certificate back " +
                           $"answered HTTP {(int)confirm.StatusCode}.");

        // Any selection missing from the stored document fails the deployment, with its name in
        // the message.
        var missing = MissingAssignments(await confirm.Content.ReadAsStringAsync(ct), cfg);
        if (missing.Count > 0)
            return (false, "The appliance accepted the assignment but did not record it for: " +
                           string.Join(", ", missing) + ".");

        return (true, "Assignment confirmed on the appliance for " + DescribeSelection(cfg) + ".");
    }

    /// <summary>
    /// The assignment document with only the selection changed: everything else
    /// is round-tripped from the read-back document. The certificate body is
    /// dropped.
    /// </summary>
    internal static string? BuildAssignedDocument(
        string documentJson, IvantiConnectSecureDeploymentConfig cfg)
    {
        try
        {
            // A non-object body returns null, which the caller reports as an unparseable document.
            if (JsonNode.Parse(documentJson) is not JsonObject root) return null;

            root.Remove("cert-pem");
            // The flag is written as the string "true" or "false", and an unselected management
            // interface is written false.
            root["management-port"] = cfg.BindManagementInterface ? "true" : "false";

            // Both holders are written on every assignment; an unselected one is
            // written empty.
            var virtualPorts = cfg.VirtualPorts
                .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.Ordinal).ToArray();
            // Every virtual port goes into both holders. Example: internal only with ["vp1"]
            // writes internal ["<Internal Port>", "vp1"] and external ["vp1"].
            root["internal-ports"] = PortArray("internal-port", cfg.BindInternalInterface ? PhysicalInternalPort : null, virtualPorts);
            root["external-ports"] = PortArray("external-port", cfg.BindExternalInterface ? PhysicalExternalPort : null, virtualPorts);

            return root.ToJsonString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads back what the appliance recorded and names every requested selection
    /// that did not take. Empty list means every flag and name is present.
    /// </summary>
    internal static List<string> MissingAssignments(
        string documentJson, IvantiConnectSecureDeploymentConfig cfg)
    {
        var missing = new List<string>();
        JsonObject? node;
        try { node = JsonNode.Parse(documentJson) as JsonObject; }
        catch { node = null; }
        // An unparseable read-back yields a single entry, so it counts as unconfirmed and is never
        // an empty list.
        if (node == null) { missing.Add("the appliance's read-back could not be parsed"); return missing; }

        // A JSON boolean true and the string "true" both count as set, since ToString gives "true"
        // for either.
        if (cfg.BindManagementInterface &&
            !string.Equals(node["management-port"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
            missing.Add("management interface");

        var internalNames = PortNames(node, "internal-ports", "internal-port");
        var externalNames = PortNames(node, "external-ports", "external-port");
        if (cfg.BindInternalInterface && !internalNames.Contains(PhysicalInternalPort)) missing.Add("internal interface");
        if (cfg.BindExternalInterface && !externalNames.Contains(PhysicalExternalPort)) missing.Add("external interface");

        // A virtual port counts as recorded if either holder carries it, although both are
        // written.
        foreach (var v in cfg.VirtualPorts.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()))
            if (!internalNames.Contains(v) && !externalNames.Contains(v))
                missing.Add($"virtual port '{v}'");

        return missing;
    }

    /// <summary>
    /// A port holder naming the physical port (if any) and the virtual ports;
    /// the child is null when no port is named.
    /// </summary>
    private static JsonObject PortArray(string childName, string? physicalPort, string[] virtualPorts)
    {
        var names = new List<string>();
        // The physical name comes first, then the virtual names in the order given.
        if (physicalPort != null) names.Add(physicalPort);
        names.AddRange(virtualPorts);
        return new JsonObject
        {
            [childName] = names.Count == 0
                ? null
                : new JsonArray(names.Select(n => (JsonNode?)n).ToArray()),
        };
    }

    /// <summary>The port names a holder carries, whether its child is an array
    /// or a single value.</summary>
    private static HashSet<string> PortNames(JsonObject node, string parent, string child)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // A missing holder, or one that is not an object, gives an empty set.
        if (node[parent] is JsonObject holder)
        {
            // Any other child shape, such as an object or null, adds no names.
            switch (holder[child])
            {
                case JsonArray arr:
                    foreach (var n in arr)
                    {
                        var s = n?.ToString();
                        if (!string.IsNullOrEmpty(s)) names.Add(s);
                    }
                    break;
                case JsonValue v:
                    var one = v.ToString();
                    if (!string.IsNullOrEmpty(one)) names.Add(one);
                    break;
            }
        }
        return names;
    }

    /// <summary>Every key the intermediate-certificate listing carries for its
    /// rows: serial number, thumb-print and the key in the row's href.</summary>
    internal static System.Collections.Generic.HashSet<string> ParseIntermediateSerials(string listingJson)
    {
        // The set ignores case, so keys that differ only in letter case collapse.
        // ListIntermediateKeysAsync normalises them afterwards.
        var serials = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (JsonNode.Parse(listingJson) is not JsonObject doc) return serials;
            if (doc["device-intermediate-certificate"] is not JsonArray arr) return serials;

            foreach (var item in arr)
            {
                // Collect every spelling of the key, so the duplicate POST is
                // skipped whichever one matches.
                var serial = item?["serial-number"]?.ToString();
                // A row may add up to three keys: serial, thumb-print and href key.
                if (!string.IsNullOrEmpty(serial)) serials.Add(serial);
                var thumb = item?["thumb-print"]?.ToString();
                if (!string.IsNullOrEmpty(thumb)) serials.Add(thumb);
                var key = KeyFromHref(item?["href"]?.ToString(), "/device-intermediate-certificate/");
                if (!string.IsNullOrEmpty(key)) serials.Add(key!);
            }
        }
        catch
        {
            // parse failure → the caller decides its default
        }
        // Rows read before a parse error are kept.
        return serials;
    }

    private static string DescribeSelection(IvantiConnectSecureDeploymentConfig cfg)
    {
        var parts = new List<string>();
        // Order is internal, external, management, then virtual ports. Example: "internal +
        // management + virtual port 'vp1'".
        if (cfg.BindInternalInterface)   parts.Add("internal");
        if (cfg.BindExternalInterface)   parts.Add("external");
        if (cfg.BindManagementInterface) parts.Add("management");
        // Virtual names are shown as configured, untrimmed, with only blank entries dropped.
        parts.AddRange(cfg.VirtualPorts
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => "virtual port '" + v + "'"));
        return parts.Count == 0 ? "(nothing)" : string.Join(" + ", parts);
    }

    /// <summary>Explains a 403 after a successful realm handshake, with the
    /// response body appended when there is one.</summary>
    private static string DescribeForbidden(IvantiConnectSecureDeploymentConfig cfg, string body)
    {
        // The body is appended only when it has content, cut to 200 characters.
        var detail = string.IsNullOrWhiteSpace(body)
            ? ""
            : " Response: " + Truncate(body, 200);
        return $"Ivanti refused the request with HTTP 403 at " +
               $"https://{cfg.Host}:{cfg.Port}/api/v1/, after the realm handshake for '{cfg.Realm}' had succeeded. " +
               "The API key was issued but is not accepted for this operation — check that the account " +
               "behind the realm has administrative rights, and that the appliance is licensed for REST API access. " +
               "The API works on both the internal and the management interface, so the interface chosen for Host is " +
               "not the cause. The appliance's System → Log/Monitoring → Admin Access and Events logs record the real " +
               "reason." + detail;
    }

    /// <summary>
    /// Cuts to max characters and adds an ellipsis. A 500-character body with max 200 comes back as
    /// 201 characters.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// A failed result carries only the message. Its third value is left null.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}
