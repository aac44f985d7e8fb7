/*
 * Builds a macOS Wi-Fi configuration profile for an agent group. BuildAsync checks the group's
 * switches and resolves a trust chain, fills a MobileConfigRequest and passes it to
 * MobileConfigBuilder. It returns the XML together with a file name, the anchor count, the payload
 * identifier and the UUID. The chain starts at the CA named by the group's machine template, or
 * the active CA when that yields none, climbs parent links to the root, and then appends extra CAs
 * listed by id and certificates pasted as PEM. One set of CA ids is shared by the climb and the
 * id-listed extras, so no CA is added twice and a loop in the parent links ends. Every reason a
 * group cannot produce a profile surfaces as NotAvailableException with an operator-facing
 * message.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Apple;

/// <summary>
/// Builds the macOS configuration profile for an agent group.
///
/// What the profile delivers is the TRUST, not the 802.1X identity: the
/// certificate itself is installed by the agent and is not part of the profile.
/// </summary>
public sealed class AgentGroupProfileService
{
    private readonly ICaRepository _cas;
    private readonly ITemplateRepository _templates;

    public AgentGroupProfileService(ICaRepository caRepository, ITemplateRepository templateRepository)
    {
        _cas = caRepository;
        _templates = templateRepository;
    }

    /// <exception cref="NotAvailableException">
    /// The group has nothing this profile can deliver: the OS feature is off, no
    /// Wi-Fi network name is configured, or no issuing CA can be resolved.
    /// </exception>
    public async Task<AgentGroupProfile> BuildAsync(AgentGroup group, string organization, CancellationToken ct = default)
    {
        // The feature switch and the SSID are checked before any repository call, so a disabled or
        // unnamed group costs no CA lookups.
        ArgumentNullException.ThrowIfNull(group);

        if (!group.MacProfileEnabled)
            throw new NotAvailableException("The macOS configuration profile is switched off for this group.");
        if (string.IsNullOrWhiteSpace(group.MacProfileSsid))
            throw new NotAvailableException("This group has no Wi-Fi network name, so there is nothing to configure. Set the SSID on the group first.");

        // This can also throw NotAvailableException, when no CA resolves or any certificate fails
        // to parse, so no partial profile is ever built.
        var anchors = await ResolveTrustChainAsync(group, ct);

        var config = new MobileConfigRequest
        {
            ProfileName = group.Name + " Wi-Fi",
            // Stable per group: re-delivering an edited profile replaces the
            // installed one instead of leaving a second copy behind.
            PayloadIdentifier = $"app.syvanex.teldabex.group.{group.Id}",
            Organization = organization,
            Description = "Trusts the issuing certificate authority and configures the '" + group.MacProfileSsid +
                          "' network for 802.1X. The certificate itself is installed by the Syvanex TeldaBex agent and is not part of this profile.",

            Certificates = anchors,

            Network = new MobileConfigNetwork
            {
                Kind = MobileConfigNetworkKind.WiFi,
                Ssid = group.MacProfileSsid,
                EncryptionType = string.IsNullOrWhiteSpace(group.MacProfileEncryptionType) ? "WPA2" : group.MacProfileEncryptionType,
                AutoJoin = group.MacProfileAutoJoin,
                HiddenNetwork = group.MacProfileHiddenNetwork,
                AuthMode = ParseAuthMode(group.MacProfileAuthMode),
                DisableMacRandomization = group.MacProfileDisableMacRandomization,
                TrustedServerNames = ParseTrustedServerNames(group.MacProfileTrustedServerNames),
            }
        };

        // The UUID is read back out of the generated XML. If it cannot be read, an empty string is
        // returned in its place, and CertificateCount equals the number of anchors in the chain.
        var xml = MobileConfigBuilder.Build(config);
        return new AgentGroupProfile(xml, FileName(group.Name), anchors.Count,
            config.PayloadIdentifier, MobileConfigBuilder.ReadProfileUuid(xml) ?? "");
    }

    /// <summary>
    /// Parse the per-line / comma-separated expected-server-name list into a
    /// clean trimmed list. Blank entries and duplicates are dropped; an
    /// empty or blank input yields an empty list (no strict pinning).
    /// </summary>
    internal static IReadOnlyList<string> ParseTrustedServerNames(string? raw)
    {
        // Null, empty or whitespace-only input returns an empty list, which the profile takes as
        // no server-name pinning.
        if (string.IsNullOrWhiteSpace(raw)) return [];
        // Example: "nps1.corp.local,\n NPS1.corp.local , " splits into three pieces, the blank one
        // is dropped, and the case-insensitive Distinct keeps only the first spelling,
        // "nps1.corp.local".
        return raw.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---- Trust chain --------------------------------------------------------

    /// <summary>
    /// The group's issuing CA plus everything above it up to the root, then any
    /// operator-pasted extras.
    /// </summary>
    private async Task<IReadOnlyList<MobileConfigCertificate>> ResolveTrustChainAsync(AgentGroup group, CancellationToken ct)
    {
        // The null-coalescing throw turns a missing CA into the operator-facing message, so the
        // loop below always starts with a real CA.
        var issuing = await ResolveIssuingCaAsync(group, ct)
            ?? throw new NotAvailableException("No issuing certificate authority could be resolved for this group, so there is no anchor to trust. Give the group a machine template with an issuing CA, or set a system default CA.");

        var chain = new List<MobileConfigCertificate>();
        // This set is shared with AddExtraAnchorsAsync. It stops the parent climb when an id
        // repeats and skips extra ids that are already in the chain.
        var seen = new HashSet<Guid>();
        CertificateAuthority? current = issuing;

        // The loop ends when a CA has no parent, when the parent lookup returns null, or when an
        // id comes round a second time.
        while (current is not null && seen.Add(current.Id))
        {
            byte[] der;
            try
            {
                // The stored PEM is parsed and only its DER bytes are kept for the profile. A
                // parse failure becomes NotAvailableException naming the CA.
                der = X509Certificate2.CreateFromPem(current.CertificatePem.AsSpan()).RawData;
            }
            catch (Exception ex)
            {
                throw new NotAvailableException(
                    $"The certificate for CA '{current.Name}' could not be read, so it cannot be put " +
                    $"into a profile: {ex.Message}");
            }

            // The last argument is true only for a CA without a parent, which marks the top of the
            // climbed chain.
            chain.Add(new MobileConfigCertificate(current.Name, der, current.ParentCaId is null));

            // A parent id that the repository cannot find yields null, which ends the chain
            // quietly without throwing.
            current = current.ParentCaId is { } parentId
                ? await _cas.GetByIdAsync(parentId, ct)
                : null;
        }

        await AddExtraAnchorsAsync(group, chain, seen, ct);
        return chain;
    }

    private async Task AddExtraAnchorsAsync(AgentGroup group, List<MobileConfigCertificate> chain, HashSet<Guid> seen, CancellationToken ct)
    {
        // Ids already in the chain are skipped, and ids the repository does not know are dropped
        // silently; only an unreadable certificate throws.
        foreach (var id in ParseGuids(group.MacProfileExtraCaIds))
        {
            if (!seen.Add(id)) continue;
            var ca = await _cas.GetByIdAsync(id, ct);
            if (ca is null) continue;
            try
            {
                // Extra CAs are always added with the last argument true, whatever their own
                // parent links.
                chain.Add(new MobileConfigCertificate(ca.Name, X509Certificate2.CreateFromPem(ca.CertificatePem.AsSpan()).RawData, true));
            }
            catch (Exception ex)
            {
                throw new NotAvailableException(
                    $"The certificate for the additional CA '{ca.Name}' could not be read: {ex.Message}");
            }
        }

        // Pasted certificates are not compared against the id set, so they are appended as given,
        // after every id-based anchor.
        foreach (var cert in ParseExtraPems(group.MacProfileExtraCaPems))
            chain.Add(new MobileConfigCertificate(DescribeSubject(cert), cert.RawData, true));
    }

    /// <summary>
    /// Parse operator-pasted anchors. Each must be a certificate: a private key
    /// pasted here would be installed by Apple on every Mac, which is never the
    /// intent, so it is refused rather than silently ignored.
    /// </summary>
    internal static IReadOnlyList<X509Certificate2> ParseExtraPems(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem)) return [];

        // This is a plain case-insensitive substring test, so any header containing "PRIVATE KEY"
        // is refused before parsing starts.
        if (pem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
            throw new NotAvailableException(
                "The additional trust anchors contain a PRIVATE KEY. A configuration profile is installed on " +
                "every Mac in the group, so only public certificate material belongs here. Paste the certificate only.");

        var collection = new X509Certificate2Collection();
        try
        {
            // Any parse failure is rethrown as NotAvailableException carrying the parser's own
            // message.
            collection.ImportFromPem(pem.AsSpan());
        }
        catch (Exception ex)
        {
            throw new NotAvailableException("The additional trust anchors could not be read as PEM certificates: " + ex.Message);
        }

        // Text that is not blank but has no certificate blocks also fails, rather than silently
        // adding nothing.
        if (collection.Count == 0)
            throw new NotAvailableException("The additional trust anchors contain no certificates. Expected one or more -----BEGIN CERTIFICATE----- blocks.");

        return collection.Cast<X509Certificate2>().ToList();
    }

    internal static string DescribeSubject(X509Certificate2 cert)
    {
        // Prefer the human display name already present in the certificate.
        var simple = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        // When the certificate has no usable simple name, the full subject distinguished name is
        // used as the label instead.
        return string.IsNullOrWhiteSpace(simple) ? cert.Subject : simple;
    }

    /// <summary>
    /// The match is case-sensitive after trimming, so "user", null, or any unknown text falls to
    /// MachineAndLoginWindow.
    /// </summary>
    internal static MobileConfigWifiAuthMode ParseAuthMode(string? raw) => raw?.Trim() switch
    {
        "User" => MobileConfigWifiAuthMode.User,
        "Machine" => MobileConfigWifiAuthMode.Machine,
        _ => MobileConfigWifiAuthMode.MachineAndLoginWindow,
    };

    internal static IReadOnlyList<Guid> ParseGuids(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        // Spaces also count as separators here. Tokens that are not valid GUIDs are dropped
        // without error, and repeated ids collapse to one.
        return raw.Split([',', '\n', '\r', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Guid.TryParse(p.Trim(), out var g) ? g : (Guid?)null)
            .Where(g => g.HasValue)
            .Select(g => g!.Value)
            .Distinct()
            .ToList();
    }

    private async Task<CertificateAuthority?> ResolveIssuingCaAsync(AgentGroup group, CancellationToken ct)
    {
        // The group's machine template first, then the system default.
        if (group.MachineTemplateId is { } templateId
            && (await _templates.GetByIdAsync(templateId, ct))?.IssuingCaId is { } caId
            && await _cas.GetByIdAsync(caId, ct) is { } ca)
        {
            return ca;
        }

        // The active CA is used when the group has no template, the template is missing or names
        // no issuing CA, or that CA is not found. It may still be null, and the caller throws on
        // null.
        return await _cas.GetActiveAsync(ct);
    }

    internal static string FileName(string groupName)
    {
        // Keep the name filesystem-safe.
        var safe = new string(groupName.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        // Every character that is not a letter, digit, '-' or '_' becomes '-', and the ends are
        // trimmed, so "Sales & Ops" gives "Sales---Ops" while "***" trims to nothing and falls
        // back to "group".
        if (safe.Length == 0) safe = "group";
        // The name is capped at 48 characters, and a dash left at the cut point is trimmed off.
        // The result is "teldabex-" plus the name plus ".mobileconfig".
        if (safe.Length > 48) safe = safe[..48].TrimEnd('-');
        return "teldabex-" + safe + ".mobileconfig";
    }

    /// <summary>The group cannot produce a profile — no network name, CA, or feature switch.</summary>
    public sealed class NotAvailableException : Exception
    {
        public NotAvailableException(string message) : base(message) { }
    }
}

/// <summary>
/// Identifier and Uuid default to empty strings; BuildAsync fills Uuid with an empty string when it
/// cannot be read from the XML.
/// </summary>
public sealed record AgentGroupProfile(
    string Xml,
    string FileName,
    int CertificateCount,
    string Identifier = "",
    string Uuid = "");
