/*
 * Holds the settings for an enrollment profile's certificate and network payloads as immutable
 * records: a SCEP request, an embedded PKCS#12 bundle with its password, and a Wi-Fi or wired
 * network entry. Only SubjectRdns computes anything; it yields the common name followed by the
 * extra RDNs in their stored order.
 */
namespace Syvanex.TeldaBex.Core.Services.Apple;

/// <summary>
/// SCEP delivery inside a <c>com.apple.security.scep</c> payload. The URL plus at least one
/// SubjectName RDN are the minimum the device requires; the rest map 1:1 onto Apple's SCEP keys.
/// </summary>
public sealed record MobileConfigScep
{
    public required string Url { get; init; }
    public string? CaIdent { get; init; }
    public string? DisplayName { get; init; }

    // Subject DN — Apple takes it as an array of [OID, value] pairs. We always emit CN, then the
    // additional RDNs (e.g. OU=Mobile, O=Contoso) so a policy-matched cert is issued rather than
    // rejected.
    public required string SubjectCommonName { get; init; }
    /// <summary>
    /// Defaults to an empty array, so when no extras are given SubjectRdns yields only the CN pair.
    /// </summary>
    public IReadOnlyList<(string Type, string Value)> AdditionalSubjectRdns { get; init; }
        = Array.Empty<(string Type, string Value)>();

    public string? Challenge { get; init; }
    public int KeySize { get; init; } = 2048;

    // Subject Alternative Names. Apple requestor identity keys embed these as structured fields
    // (SAN_UPN / SAN_DNS / SAN_RFC822) rather than a raw profile key.
    public string? SanUpn { get; init; }
    public string? SanDns { get; init; }
    public string? SanRfc822 { get; init; }

    /// <summary>
    /// Retries and RetryDelaySeconds default to 3 and 10, as KeySize defaults to 2048; these
    /// records apply no range check to any of them.
    /// </summary>
    public int Retries { get; init; } = 3;
    public int RetryDelaySeconds { get; init; } = 10;

    /// <summary>The Subject RDN array handed to the SCEP payload (CN first, then any extras).</summary>
    public IEnumerable<(string Type, string Value)> SubjectRdns()
    {
        // The CN pair always comes first: SubjectCommonName "device01" with extras
        // [("OU","Mobile"), ("O","Contoso")] yields ("CN","device01"), ("OU","Mobile"),
        // ("O","Contoso"). As an iterator, the sequence is rebuilt on every enumeration.
        yield return ("CN", SubjectCommonName);
        foreach (var rdn in AdditionalSubjectRdns)
        {
            yield return rdn;
        }
    }
}

/// <summary>An embedded PKCS#12 — how non-Apple platforms receive a cert, since they cannot do SCEP.</summary>
public sealed record MobileConfigPkcs12(string DisplayName, byte[] Pkcs12, string Password);

public enum MobileConfigNetworkKind
{
    WiFi,
    WiredEthernet,
}

public enum MobileConfigWifiAuthMode
{
    /// <summary>Open/PSK network — no EAP.</summary>
    None,

    /// <summary>EAP-TLS wired to a certificate payload.</summary>
    EapTls,

    /// <summary>EAP-TLS in the logged-in user's session.</summary>
    User,

    /// <summary>EAP-TLS as the machine (System mode).</summary>
    Machine,

    /// <summary>EAP-TLS as the machine, also at the login window.</summary>
    MachineAndLoginWindow,
}

/// <summary>A Wi-Fi or Ethernet client profile to embed in the same PayloadContent.</summary>
public sealed record MobileConfigNetwork
{
    public MobileConfigNetworkKind Kind { get; init; }
    public string? Ssid { get; init; }
    public bool AutoJoin { get; init; } = true;
    public bool HiddenNetwork { get; init; }
    public MobileConfigWifiAuthMode AuthMode { get; init; } = MobileConfigWifiAuthMode.None;
    public bool DisableMacRandomization { get; init; }
    /// <summary>
    /// EncryptionType defaults to "WPA2" and AutoJoin to true, so a network built with only Kind
    /// and Ssid carries both. EncryptionType must be set to null explicitly to leave it unset.
    /// </summary>
    public string? EncryptionType { get; init; } = "WPA2";
    public IReadOnlyList<string> TrustedServerNames { get; init; } = Array.Empty<string>();
    public bool AllowTrustExceptions { get; init; }
}
