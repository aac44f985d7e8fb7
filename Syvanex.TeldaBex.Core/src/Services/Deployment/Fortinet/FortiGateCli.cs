/*
 * Builds FortiOS CLI command sequences and parses the appliance's text replies, doing no I/O
 * itself. A caller feeds a `get system status` reply to DetectMultiVdom and passes the result to
 * ResolveEffectiveVdom. The VDOM name that comes back, or null, then goes to the import and
 * binding builders. Each builder yields (Command, Logged) pairs in the order they must be sent, so
 * the caller sends Command and logs Logged. The parsers read show/get replies with static
 * line-anchored regexes to list VDOMs, certificate names, single `set` values and
 * certificate-bound VIPs. There is no mutable shared state.
 */
using System.Text.RegularExpressions;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

/// <summary>
/// Pure FortiOS CLI command construction and output parsing for the FortiGate
/// ("vpn certificate local", management GUI, SSL-VPN) deployment target. No I/O —
/// the <see cref="Executors.FortiGateFirewallExecutor"/> logs these commands (credentials
/// redacted), runs them over the target's <see cref="FortiOsCliSession"/>, and
/// parses the replies through these helpers.
/// </summary>
/// <remarks>
/// The certificate is installed as a local certificate object via
/// <c> config vpn certificate local / edit "&lt;name&gt;" / set private-key … /
/// set certificate …</c> and then attached to the management GUI, SSL-VPN
/// portal(s), and/or firewall VIPs per the target's <see cref="Models.FortiGateFirewallDeploymentConfig"/>.
///
/// On multi-VDOM FortiGates the certificate import and VIP configuration must run
/// inside the target VDOM — see <see cref="DetectMultiVdom"/> and
/// <see cref="ImportCommands"/>.
/// </remarks>
public static partial class FortiGateCli
{
    public const string CertificateConfigPath = "vpn certificate local";
    public const string CaCertificateConfigPath = "vpn certificate ca";
    public const string ManagementCertCommand = "config system global / set admin-server-cert";
    public const string SslVpnCertCommand = "config vpn ssl settings / set servercert";
    public const string VdomListCommand = "diagnose sys vd list";

    /// <summary>
    /// Compared case-insensitively in ParseVdomNames, so a VDOM listed here never reaches callers
    /// in any casing.
    /// </summary>
    private static readonly string[] ReservedVdomNames = ["vsys_ha", "vsys_fgfm"];

    /// <summary>
    /// Whether a FortiGate <c>get system status</c> output indicates multi-VDOM
    /// mode. The <c>multiple</c> and <c>split-task</c> values are treated as
    /// multi-VDOM operating modes for this service; any other value
    /// (incl. <c>single</c>) is single-VDOM.
    /// </summary>
    public static bool DetectMultiVdom(string statusOutput)
        => statusOutput.Contains(
                "Virtual domain configuration: multiple",
                StringComparison.OrdinalIgnoreCase)
            || statusOutput.Contains(
                "Virtual domain configuration: split-task",
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The VDOM a cert-install/binding flow must operate inside: the explicit
    /// configured VDOM when there is one (only ever needed on multi-VDOM), else
    /// "root" on a multi-VDOM appliance, else <c>null</c> (wrap nothing — the
    /// single-VDOM / legacy behaviour).
    /// </summary>
    public static string? ResolveEffectiveVdom(
        string? configuredVdom,
        bool multiVdom)
    {
        // A blank or whitespace-only value counts as unset; a non-blank one is returned untrimmed
        // even when multiVdom is false, e.g. (" dmz", false) gives " dmz".
        if (!string.IsNullOrWhiteSpace(configuredVdom))
        {
            return configuredVdom;
        }

        // Examples: (null, true) gives "root" and (null, false) gives null, and null makes every
        // builder emit its body with no VDOM or global wrapper.
        return multiVdom ? "root" : null;
    }

    /// <summary>
    /// The VDOM names out of a FortiOS <c>diagnose sys vd list</c> reply — the
    /// FortiOS hidden <c>vsys_ha</c>/<c>vsys_fgfm</c> VDOMs are filtered out.
    /// </summary>
    public static IReadOnlyList<string> ParseVdomNames(string diagSysVdListOutput)
        => VdomNameLine().Matches(diagSysVdListOutput)
            .Select(m => m.Groups[1].Value.Trim())
            .Where(n => n.Length > 0
                && !ReservedVdomNames.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The FortiOS CLI steps that install the certificate + its private key as one
    /// named local certificate object: enter a VDOM context first when
    /// <paramref name="vdom"/> is set (multi-VDOM appliances), then
    /// <c>config vpn certificate local → edit "name" → set private-key … → set
    /// certificate … → next → end</c>, and close the enclosing <c>end</c>. Each item
    /// pairs the command text to actually send with the redacted form to log (the
    /// private-key line).
    /// </summary>
    public static IEnumerable<(string Command, string Logged)> ImportCommands(
        string certificateName, string certPem, string keyPem, string? vdom)
    {
        // The same blank test as WrapVdom, so a value from ResolveEffectiveVdom adds the wrapper
        // exactly when it is non-null and non-blank; the VDOM name is emitted as given.
        bool wrapVdom = !string.IsNullOrWhiteSpace(vdom);
        if (wrapVdom)
        {
            yield return ("config vdom", "config vdom");
            yield return ($"edit {vdom}", $"edit {vdom}");
        }

        yield return ("config vpn certificate local", "config vpn certificate local");
        yield return ($"edit \"{certificateName}\"", $"edit \"{certificateName}\"");
        // Only Logged hides the key; Command carries the whole PEM, line breaks included, inside
        // one quoted string, so the caller must never log the first element.
        yield return ($"set private-key \"{keyPem}\"", "set private-key \"<redacted>\"");
        yield return ($"set certificate \"{certPem}\"", "set certificate \"<certificate PEM>\"");
        // `next` closes the edit entry and the following `end` leaves `config vpn certificate
        // local`; dropping either leaves the session in the wrong context for whatever is sent
        // next.
        yield return ("next", "next");
        yield return ("end", "end");
        if (wrapVdom)
        {
            // The second `end` leaves the VDOM entered at the start, so a wrapped import is 8
            // steps and an unwrapped one is 6.
            yield return ("end", "end");
        }
    }

    /// <summary>
    /// The FortiOS CLI steps that install a CA's public PEM as a <c>vpn certificate
    /// ca</c> object — enter the VDOM context first when <paramref name="vdom"/> is
    /// set, then <c>config vpn certificate ca → edit "name" → set ca … → next →
    /// end</c>, and close the enclosing <c>end</c>. Each item pairs the command text
    /// to send with the redacted form to log.
    /// </summary>
    public static IEnumerable<(string Command, string Logged)> CaImportCommands(
        string name, string caCertPem, string? vdom)
    {
        // Follows the same shape as ImportCommands without a private key, and blank handling of
        // vdom is identical.
        bool wrapVdom = !string.IsNullOrWhiteSpace(vdom);
        if (wrapVdom)
        {
            yield return ("config vdom", "config vdom");
            yield return ($"edit {vdom}", $"edit {vdom}");
        }

        yield return ("config vpn certificate ca", "config vpn certificate ca");
        yield return ($"edit \"{name}\"", $"edit \"{name}\"");
        // The CA PEM is public, yet the logged form still swaps it for a placeholder, and only
        // Command carries the real text.
        yield return ($"set ca \"{caCertPem}\"", "set ca \"<CA certificate PEM>\"");
        yield return ("next", "next");
        yield return ("end", "end");
        if (wrapVdom)
        {
            // Closes the `config vdom` context; the unwrapped sequence is 5 steps and the wrapped
            // one is 8.
            yield return ("end", "end");
        }
    }

    /// <summary>
    /// The CA objects out of a FortiOS <c>show vpn certificate ca</c> reply — an
    /// alias for <see cref="ParseCertificateNames"/> (same <c>name:</c> lines),
    /// kept separate for call-site readability.
    /// </summary>
    public static IReadOnlyList<string> ParseCaCertificateNames(string getOutput)
        => ParseCertificateNames(getOutput);

    /// <summary>
    /// The FortiOS CLI steps that make the named local certificate the management
    /// GUI's admin-server certificate (the web admin UI):
    /// <c>config system global → set admin-server-cert "name" → end</c>, wrapped in
    /// <c>config global … end</c> when <paramref name="vdom"/> is set.
    /// </summary>
    public static IEnumerable<(string Command, string Logged)> ManagementCertCommands(
        string certificateName, string? vdom)
        => WrapGlobal(vdom,
        [
            "config system global",
            $"set admin-server-cert \"{certificateName}\"",
            "end",
        ]);

    /// <summary>
    /// The FortiOS CLI steps that make the named local certificate the SSL-VPN
    /// portal certificate: <c>config vpn ssl settings → set servercert "name" →
    /// end</c>, wrapped in a VDOM context when <paramref name="vdom"/> is set.
    /// </summary>
    public static IEnumerable<(string Command, string Logged)> SslVpnCertCommands(
        string certificateName, string vdom)
        => WrapVdom(vdom,
        [
            "config vpn ssl settings",
            $"set servercert \"{certificateName}\"",
            "end",
        ]);

    /// <summary>
    /// The FortiOS CLI steps that set one VIP's (<c>config firewall vip</c>)
    /// SSL certificate to the named local certificate: enter a VDOM context first
    /// when <paramref name="vdom"/> is set (VIPs live inside a VDOM on multi-VDOM
    /// appliances), then <c>config firewall vip → edit "vip" →
    /// set ssl-certificate "name" → next → end</c>, and close the enclosing
    /// <c>end</c>.
    /// </summary>
    public static IEnumerable<(string Command, string Logged)> VipCertCommands(
        string vipName, string certificateName, string? vdom)
        => WrapVdom(vdom,
        [
            "config firewall vip",
            $"edit \"{vipName}\"",
            $"set ssl-certificate \"{certificateName}\"",
            "next",
            "end",
        ]);

    /// <summary>
    /// Wraps <paramref name="body"/> in a VDOM context — <c>config vdom / edit
    /// {vdom} … end</c> — when <paramref name="vdom"/> is set, else emits the body
    /// alone (CLI scoping = <c>config vdom/edit X/&lt;body&gt;/end</c>).
    /// </summary>
    private static IEnumerable<(string Command, string Logged)> WrapVdom(
        string? vdom, IEnumerable<string> body)
    {
        // SslVpnCertCommands and VipCertCommands route through here, so a blank vdom, even on the
        // non-nullable SSL-VPN parameter, yields the bare body.
        bool wrap = !string.IsNullOrWhiteSpace(vdom);
        if (wrap)
        {
            yield return ("config vdom", "config vdom");
            yield return ($"edit {vdom}", $"edit {vdom}");
        }

        // Body lines hold no secrets, so Logged equals Command for every step emitted here.
        foreach (string line in body)
        {
            yield return (line, line);
        }

        if (wrap)
        {
            // One `end` is enough because each body closes its own config block. For example
            // VipCertCommands("web", "c", "root") yields config vdom, edit root, config firewall
            // vip, edit "web", set ssl-certificate "c", next, end, end.
            yield return ("end", "end");
        }
    }

    /// <summary>
    /// Wraps <paramref name="body"/> in a GLOBAL context — <c>config global …
    /// end</c> — when <paramref name="vdom"/> is set, else emits the body alone.
    ///
    /// <para><c>config system global</c> (the management GUI's
    /// <c>admin-server-cert</c>) exists only at the global scope, not inside a
    /// VDOM, so on multi-VDOM appliances it has to be entered through
    /// <c>config global</c> rather than a per-VDOM context.
    /// </para>
    /// </summary>
    private static IEnumerable<(string Command, string Logged)> WrapGlobal(
        string? vdom, IEnumerable<string> body)
    {
        // The vdom value is only tested for blank and never emitted; on a multi-VDOM appliance it
        // switches to the global scope rather than to that VDOM.
        bool wrap = !string.IsNullOrWhiteSpace(vdom);
        if (wrap)
        {
            yield return ("config global", "config global");
        }

        foreach (string line in body)
        {
            yield return (line, line);
        }

        if (wrap)
        {
            // Closes `config global`. For example ManagementCertCommands("c", "root") yields
            // config global, config system global, set admin-server-cert "c", end, end.
            yield return ("end", "end");
        }
    }

    /// <summary>
    /// The value a key is set to in a FortiGate <c>show …</c> reply, or
    /// <c>null</c> when the key has no <c>set</c> line (e.g. no certificate bound).
    /// </summary>
    public static string? ParseSetValue(string showOutput, string keyword)
    {
        // The keyword is escaped and must fill a whole line with its value, which is
        // double-quoted, single-quoted or a single bare token. An unquoted value with spaces does
        // not match and gives null. Trailing `\s*` absorbs a CR, so CRLF replies still match. Only
        // the first matching line counts.
        Match m = Regex.Match(
            showOutput,
            $@"^\s*set\s+{Regex.Escape(keyword)}\s+(?:""([^""]*)""|'([^']*)'|(\S+))\s*$",
            RegexOptions.Multiline);
        // The groups are tried in the regex's order. `set ssl-certificate "web"` gives "web" from
        // group 1, and `set x ""` gives an empty string rather than null.
        return m.Success
            ? (m.Groups[1].Success
                ? m.Groups[1].Value
                : (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value))
            : null;
    }

    /// <summary>
    /// The certificate object names in a FortiGate <c>get vpn certificate local</c>
    /// reply (its <c>name:</c> lines). Empty when there are none.
    /// </summary>
    public static IReadOnlyList<string> ParseCertificateNames(string getOutput)
        => CertNameLine().Matches(getOutput)
            .Select(m => m.Groups[1].Value.Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The VIP objects in a FortiGate <c>show firewall vip</c> reply, each with its
    /// mapped external IP / port (<c>extip</c>/<c>extport</c>, empty when absent) and
    /// its attached <c>ssl-certificate</c> object name. <c>extip</c> is returned
    /// verbatim. Only VIPs bound to a certificate are returned.
    /// </summary>
    public static IReadOnlyList<FortiGateVip> ParseVips(string showOutput)
    {
        // Each double-quoted `edit` line starts a VIP, and its block runs until the next such
        // line.
        MatchCollection edits = VipEdit().Matches(showOutput);
        var rows = new List<FortiGateVip>();
        for (int i = 0; i < edits.Count; i++)
        {
            // A block spans from the end of one edit line to the start of the next, or to the end
            // of the text. With edits at 10 and 80, the first block covers the text up to index
            // 80, so its `set` lines are never read from the next VIP.
            int start = edits[i].Index + edits[i].Length;
            int end = i + 1 < edits.Count ? edits[i + 1].Index : showOutput.Length;
            string block = showOutput[start..end];
            string? cert = ParseSetValue(block, "ssl-certificate");
            // Both an absent `ssl-certificate` (null) and an empty quoted one ("") skip the VIP.
            if (string.IsNullOrEmpty(cert))
            {
                continue;
            }

            // A missing extip or extport becomes "", and a found value is kept exactly as the
            // reply spells it.
            rows.Add(new FortiGateVip(
                edits[i].Groups[1].Value,
                ParseSetValue(block, "extip") ?? "",
                ParseSetValue(block, "extport") ?? "",
                cert));
        }

        return rows;
    }

    /// <summary>
    /// The lazy capture plus the trailing `\s*$` trims the name. ParseCertificateNames then drops
    /// empties and removes duplicates case-sensitively, keeping first-seen order. For example, `
    /// name: web-cert ` gives "web-cert".
    /// </summary>
    [GeneratedRegex(@"^\s*name:\s*(.+?)\s*$", RegexOptions.Multiline)]
    private static partial Regex CertNameLine();

    /// <summary>
    /// Requires `name=` at column zero followed by a name without `/` or whitespace and then a `/`,
    /// so `name=root/root ...` gives "root". ParseVdomNames removes duplicates case-insensitively
    /// and keeps first-seen order.
    /// </summary>
    [GeneratedRegex(@"^name=([^/\s]+)/", RegexOptions.Multiline)]
    private static partial Regex VdomNameLine();

    /// <summary>
    /// The name must be non-empty and in double quotes, so an unquoted `edit web` line neither
    /// starts nor ends a VIP block.
    /// </summary>
    [GeneratedRegex(@"^\s*edit\s+""([^""]+)""\s*$", RegexOptions.Multiline)]
    private static partial Regex VipEdit();
}

/// <summary>
/// One <c>config firewall vip</c> object with its mapped external address and
/// attached local certificate name — see <see cref="FortiGateCli.ParseVips"/>.
/// </summary>
public sealed record FortiGateVip(string Name, string ExtIp, string ExtPort, string Certificate);

/// <summary>
/// One <c>config firewall vip</c> object discovered in a VDOM — its mapped external
/// address / port, its attached local certificate name, and the VDOM it lives in.
/// </summary>
public sealed record FortiGateDiscoveredVip(
    string Name, string ExtIp, string ExtPort, string Certificate, string Vdom);

/// <summary>
/// One VDOM's effective <c>config vpn ssl settings</c> portal certificate —
/// <see cref="Configured"/> tells whether the portal certificate is set for that VDOM.
/// </summary>
public sealed record FortiGateVdomSslVpn(string Vdom, string Certificate, bool Configured);
