/*
 * Writes an Apple configuration profile (a plist in XML form) from a MobileConfigRequest: one
 * certificate payload per trust anchor, then an optional Wi-Fi or wired 802.1X payload that
 * pins those anchors. Every UUID in the profile is derived from the profile's content, so the
 * same request always gives the same profile UUID and any edit gives a new one; the server and
 * the Mac agent compare these UUIDs to tell whether the installed profile is current.
 * ReadProfileUuid reads the top-level PayloadUUID back out of a profile. This file depends only
 * on MobileConfigScep.cs and the base library, so the Mac agent links both.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Syvanex.TeldaBex.Core.Services.Apple;

/// <summary>A certificate to install as a trust anchor (DER bytes).</summary>
public sealed record MobileConfigCertificate(string DisplayName, byte[] Der, bool IsRoot);

/// <summary>What goes into one configuration profile.</summary>
public sealed record MobileConfigRequest
{
    public required string ProfileName { get; init; }
    public required string PayloadIdentifier { get; init; }
    public string? Organization { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<MobileConfigCertificate> Certificates { get; init; } = Array.Empty<MobileConfigCertificate>();
    public MobileConfigNetwork? Network { get; init; }
}

/// <summary>Builds and reads Apple <c>.mobileconfig</c> profiles.</summary>
public static class MobileConfigBuilder
{
    /// <summary>Returns the profile as plist XML.</summary>
    public static string Build(MobileConfigRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The seed covers everything that is written, so the derived UUIDs change exactly when
        // the profile does.
        var seed = Seed(request);

        var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) };
        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, settings))
        {
            w.WriteStartDocument();
            w.WriteDocType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
            w.WriteStartElement("plist");
            w.WriteAttributeString("version", "1.0");
            w.WriteStartElement("dict");

            w.WriteElementString("key", "PayloadContent");
            w.WriteStartElement("array");

            var anchorUuids = new List<string>();
            for (var i = 0; i < request.Certificates.Count; i++)
            {
                var cert = request.Certificates[i];
                var uuid = DeriveUuid(seed, "cert:" + i);
                anchorUuids.Add(uuid);

                w.WriteStartElement("dict");
                Key(w, "PayloadCertificateFileName", FileSafe(cert.DisplayName) + ".cer");
                w.WriteElementString("key", "PayloadContent");
                w.WriteElementString("data", Convert.ToBase64String(cert.Der));
                Key(w, "PayloadDescription", "Adds a CA certificate");
                Key(w, "PayloadDisplayName", cert.DisplayName);
                Key(w, "PayloadIdentifier", $"{request.PayloadIdentifier}.cert.{i}");
                // Apple takes self-signed roots as com.apple.security.root; intermediates go in as
                // plain DER certificates.
                Key(w, "PayloadType", cert.IsRoot ? "com.apple.security.root" : "com.apple.security.pkcs1");
                Key(w, "PayloadUUID", uuid);
                Integer(w, "PayloadVersion", 1);
                w.WriteEndElement();
            }

            if (request.Network is { } net)
            {
                WriteNetwork(w, request, net, anchorUuids, DeriveUuid(seed, "network"));
            }

            w.WriteEndElement(); // array

            if (!string.IsNullOrEmpty(request.Description))
                Key(w, "PayloadDescription", request.Description);
            Key(w, "PayloadDisplayName", request.ProfileName);
            Key(w, "PayloadIdentifier", request.PayloadIdentifier);
            if (!string.IsNullOrEmpty(request.Organization))
                Key(w, "PayloadOrganization", request.Organization);
            Bool(w, "PayloadRemovalDisallowed", false);
            // A user-mode network lives in the user's profile store; everything else is installed
            // for the whole machine.
            Key(w, "PayloadScope", request.Network?.AuthMode == MobileConfigWifiAuthMode.User ? "User" : "System");
            Key(w, "PayloadType", "Configuration");
            Key(w, "PayloadUUID", DeriveUuid(seed, "profile"));
            Integer(w, "PayloadVersion", 1);

            w.WriteEndElement(); // dict
            w.WriteEndElement(); // plist
            w.WriteEndDocument();
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// The top-level PayloadUUID of a profile, or null when the text is not a readable profile.
    /// </summary>
    public static string? ReadProfileUuid(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;

        try
        {
            var doc = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml),
                       new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                doc.Load(reader);
            }

            // Only the outer dict's own keys count; nested payloads carry PayloadUUIDs of their
            // own.
            if (doc.DocumentElement is not { Name: "plist" } plist) return null;
            var dict = plist.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "dict");
            if (dict is null) return null;

            var children = dict.ChildNodes.OfType<XmlElement>().ToList();
            for (var i = 0; i + 1 < children.Count; i++)
            {
                if (children[i].Name == "key" && children[i].InnerText == "PayloadUUID" && children[i + 1].Name == "string")
                {
                    var value = children[i + 1].InnerText.Trim();
                    return value.Length == 0 ? null : value;
                }
            }
            return null;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static void WriteNetwork(XmlWriter w, MobileConfigRequest request, MobileConfigNetwork net,
        IReadOnlyList<string> anchorUuids, string uuid)
    {
        var wifi = net.Kind == MobileConfigNetworkKind.WiFi;

        w.WriteStartElement("dict");
        if (wifi)
        {
            Bool(w, "AutoJoin", net.AutoJoin);
            if (net.DisableMacRandomization)
                Bool(w, "DisableAssociationMACRandomization", true);
        }

        if (net.AuthMode != MobileConfigWifiAuthMode.None)
        {
            // EAP-TLS (type 13). The identity certificate is installed by the agent, so only the
            // trust side is configured here: the anchors above and the expected RADIUS names.
            w.WriteElementString("key", "EAPClientConfiguration");
            w.WriteStartElement("dict");
            w.WriteElementString("key", "AcceptEAPTypes");
            w.WriteStartElement("array");
            w.WriteElementString("integer", "13");
            w.WriteEndElement();
            if (anchorUuids.Count > 0)
                StringArray(w, "PayloadCertificateAnchorUUID", anchorUuids);
            Bool(w, "TLSAllowTrustExceptions", net.AllowTrustExceptions);
            if (net.TrustedServerNames.Count > 0)
                StringArray(w, "TLSTrustedServerNames", net.TrustedServerNames);
            w.WriteEndElement();
        }

        if (wifi)
        {
            if (net.EncryptionType is not null)
                Key(w, "EncryptionType", net.EncryptionType);
            Bool(w, "HIDDEN_NETWORK", net.HiddenNetwork);
        }

        Key(w, "PayloadDescription", wifi ? "Configures Wi-Fi settings" : "Configures wired network settings");
        Key(w, "PayloadDisplayName", wifi ? $"Wi-Fi ({net.Ssid})" : "Ethernet");
        Key(w, "PayloadIdentifier", request.PayloadIdentifier + (wifi ? ".wifi" : ".ethernet"));
        Key(w, "PayloadType", wifi ? "com.apple.wifi.managed" : "com.apple.firstactiveethernet.managed");
        Key(w, "PayloadUUID", uuid);
        Integer(w, "PayloadVersion", 1);
        if (wifi && net.Ssid is not null)
            Key(w, "SSID_STR", net.Ssid);

        // macOS system-mode 802.1X: "System" connects as the machine, "Loginwindow" also lets the
        // network come up before anyone signs in.
        switch (net.AuthMode)
        {
            case MobileConfigWifiAuthMode.Machine:
                StringArray(w, "SetupModes", ["System"]);
                break;
            case MobileConfigWifiAuthMode.MachineAndLoginWindow:
                StringArray(w, "SetupModes", ["System", "Loginwindow"]);
                break;
        }
        w.WriteEndElement();
    }

    private static string Seed(MobileConfigRequest r)
    {
        var sb = new StringBuilder();
        sb.Append(r.PayloadIdentifier).Append('\n').Append(r.ProfileName).Append('\n')
          .Append(r.Organization).Append('\n').Append(r.Description).Append('\n');
        foreach (var c in r.Certificates)
            sb.Append(c.DisplayName).Append('|').Append(c.IsRoot).Append('|').Append(Convert.ToBase64String(c.Der)).Append('\n');
        if (r.Network is { } n)
        {
            sb.Append(n.Kind).Append('|').Append(n.Ssid).Append('|').Append(n.AutoJoin).Append('|')
              .Append(n.HiddenNetwork).Append('|').Append(n.AuthMode).Append('|').Append(n.DisableMacRandomization).Append('|')
              .Append(n.EncryptionType).Append('|').Append(n.AllowTrustExceptions).Append('|')
              .Append(string.Join(",", n.TrustedServerNames));
        }
        return sb.ToString();
    }

    // A name-based UUID (SHA-256 truncated, version 5 layout bits) in Apple's upper-case form.
    private static string DeriveUuid(string seed, string role)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(role + "\n" + seed));
        var b = hash.AsSpan(0, 16).ToArray();
        b[6] = (byte)((b[6] & 0x0F) | 0x50);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexString(b);
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    private static string FileSafe(string name)
    {
        var safe = new string(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        return safe.Length == 0 ? "certificate" : safe;
    }

    private static void Key(XmlWriter w, string key, string value)
    {
        w.WriteElementString("key", key);
        w.WriteElementString("string", value);
    }

    private static void Integer(XmlWriter w, string key, int value)
    {
        w.WriteElementString("key", key);
        w.WriteElementString("integer", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static void Bool(XmlWriter w, string key, bool value)
    {
        w.WriteElementString("key", key);
        w.WriteStartElement(value ? "true" : "false");
        w.WriteEndElement();
    }

    private static void StringArray(XmlWriter w, string key, IEnumerable<string> values)
    {
        w.WriteElementString("key", key);
        w.WriteStartElement("array");
        foreach (var v in values)
            w.WriteElementString("string", v);
        w.WriteEndElement();
    }
}
