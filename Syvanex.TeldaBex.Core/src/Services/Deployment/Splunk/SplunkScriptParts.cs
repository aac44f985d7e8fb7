/*
 * Generates, as plain strings, the POSIX shell and PowerShell scripts that read a Splunk
 * instance's running TLS settings, install new certificate files, restart it and check that it
 * came back, and parses the discovery output back into records. The discovery script prints
 * KEY=value lines between two marker lines, and ParseDiscoveryOutput reads only those lines into a
 * SplunkDiscoveryResult. MgmtBlockedByKvStore and ResolveSurfacePaths turn that result into
 * decisions and target paths of the kind a SurfaceDeployPlan carries, and BuildDeployScript emits
 * one backup, copy, permission and conf-edit block per plan. Every value placed into a script goes
 * through Sh or Ps so it stays inside its single quotes. The marker constants are the only
 * contract between the generated scripts and whatever reads their output.
 */
using System.Text;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Splunk;

/// <summary>
/// Script generation for the Splunk Enterprise target - pure string building, no SSH, so every
/// branch is testable without hardware. Reads the running config through btool, edits the conf
/// files section by section (key replace, append-if-missing, create-if-absent) and keeps a
/// timestamped backup of every certificate file it replaces.
/// </summary>
internal static class SplunkScriptParts
{
    /// <summary>
    /// Conventional install roots. ParseSplunkHomeFromServicePath and the Windows discovery script
    /// exist because the real home can differ from these.
    /// </summary>
    public const string DefaultLinuxHome = "/opt/splunk";
    public const string DefaultWindowsHome = "C:\\Program Files\\Splunk";

    /// <summary>
    /// The discovery script echoes the begin and end markers around its KEY=value lines, and
    /// ParseDiscoveryOutput ignores every line outside them, so banners or stray btool output never
    /// become values. Both sides use these constants, so renaming them stays consistent.
    /// </summary>
    public const string DiscoveryBeginMarker = "TELDABEX_SPLUNK_DISCOVERY_BEGIN";
    public const string DiscoveryEndMarker = "TELDABEX_SPLUNK_DISCOVERY_END";
    /// <summary>
    /// Both deploy scripts write this text as a literal rather than through the constant, so a
    /// change here must also be made in those two string literals.
    /// </summary>
    public const string DeployDoneMarker = "TELDABEX_SPLUNK_DEPLOY_DONE";
    public const string HealthOkMarker = "TELDABEX_SPLUNK_HEALTH_OK";
    /// <summary>
    /// A failing health check prints this prefix immediately followed by the reason on the same
    /// line.
    /// </summary>
    public const string HealthFailPrefix = "TELDABEX_SPLUNK_HEALTH_FAIL:";

    /// <summary>
    /// Whether the management listener should be skipped, given the discovered KV store state.
    /// Returns null (clear to proceed) when KV store is disabled, or when it verifies server
    /// certificates and has a certificate of its own that differs from the management one.
    /// Otherwise returns the reason for skipping: a public server-only certificate would break
    /// KV store's own internal client authentication.
    /// </summary>
    public static string? MgmtBlockedByKvStore(SplunkDiscoveryResult d)
    {
        // Only an explicit true counts as disabled; null, meaning the key was not discovered,
        // falls through to the checks below.
        if (d.KvStoreDisabled == true) return null; // KV store off - nothing to protect
        // When verification is false or unknown, the whole block is skipped and the method always
        // returns the skip reason.
        if (d.KvStoreVerify == true)
        {
            // btool reporting a value is not evidence the operator set it: Splunk's own system/default/server.conf
            // can supply serverCert for several stanzas. Only skip when KV store's certificate is the same file
            // as the management listener's.
            if (string.IsNullOrWhiteSpace(d.KvStoreCert) || Norm(d.KvStoreCert) != Norm(d.Mgmt?.ServerCertPath))
                return null; // KV store has its own certificate - nothing shared to protect
        }
        // Any non-null return means "skip the management listener"; the string itself is the full
        // explanation and has no separate code.
        return "Skipped the management listener (8089): KV store on this instance takes its certificate "
             + "from [sslConfig] (it has no certificate of its own under [kvstore], or shares this one) and "
             + "needs one valid for BOTH server and client authentication. A public certificate is "
             + "server-authentication only, so deploying it here could stop KV store from starting. Give KV store "
             + "its own certificate ([kvstore] serverCert with sslVerifyServerCert = true), or deploy this surface "
             + "manually with a certificate from a private CA.";
    }

    /// <summary>
    /// Trace: "C:\Splunk\Etc\Auth\ " becomes "C:/Splunk/Etc/Auth/ ", then "C:/Splunk/Etc/Auth/"
    /// after Trim, then "C:/Splunk/Etc/Auth" after TrimEnd, and finally "c:/splunk/etc/auth". Null
    /// yields "".
    /// </summary>
    internal static string Norm(string? p) => (p ?? "").Replace('\\', '/').Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Detects a path that looks like Splunk's own factory/demo certificate - a <c>server.pem</c>
    /// under Splunk's <c>etc/auth</c> tree. A cert configured at
    /// <c>$SPLUNK_HOME/etc/auth/server.pem</c> is near-certainly the factory-default certificate,
    /// not a deliberate operator choice, so a fresh TELDABEX deploy doesn't adopt and overwrite it
    /// (see <see cref="ResolveSurfacePaths"/>).
    /// </summary>
    public static bool IsSharedServerPem(string? certPath)
    {
        // Blank or null means no configured path, so nothing is recognised as the stock file.
        if (string.IsNullOrWhiteSpace(certPath)) return false;
        // Backslashes are turned into slashes first, so "D:\Splunk\etc\auth\server.pem" and an
        // unexpanded "$SPLUNK_HOME/etc/auth/server.pem" both match.
        var normalized = certPath.Replace('\\', '/').TrimEnd('/');
        // The leading slash in the suffix means "/opt/splunk/etc/auth/teldabex/server.pem" does not
        // match (it ends in "/teldabex/server.pem"), and neither does a bare relative
        // "etc/auth/server.pem".
        return normalized.EndsWith("/etc/auth/server.pem", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Derives the Splunk home directory from the running splunkd service's own path - the one
    /// thing that unambiguously identifies which install the service is actually using at runtime.
    /// On Windows this reads the service's configured PATH_TO_EXE (e.g. "D:\Splunk\bin\splunkd.exe" ->
    /// "D:\Splunk"), ignoring any conventional default guess entirely - a Splunk instance under
    /// D:\Splunk has no files under C:\Program Files\Splunk at all, so a heuristic fallback pointed
    /// there silently looks at the wrong install with no visible cause. Returns null when the path
    /// is missing/unparseable, leaving the caller to fall back to another home.
    /// </summary>
    public static string? ParseSplunkHomeFromServicePath(string? servicePathName)
    {
        if (string.IsNullOrWhiteSpace(servicePathName)) return null;
        // The service's PathName is the binary path itself, optionally wrapped in quotes, optionally
        // followed by launch args - e.g. "\"D:\Splunk\bin\splunkd.exe\" service". Take just the exe.
        var match = System.Text.RegularExpressions.Regex.Match(
            servicePathName, "^\\s*\"?(?<exe>.*?splunkd\\.exe)\"?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A PathName that does not lead up to splunkd.exe, such as some other binary, gives null
        // rather than a guessed home.
        if (!match.Success) return null;
        var exePath = match.Groups["exe"].Value.Trim();
        var binDir = Path.GetDirectoryName(exePath);
        if (string.IsNullOrWhiteSpace(binDir)) return null;
        // Two parent steps: "D:\Splunk\bin\splunkd.exe" becomes "D:\Splunk\bin", which becomes
        // "D:\Splunk". A binary sitting at a drive root has no second parent, and null comes back.
        var home = Path.GetDirectoryName(binDir); // ...\bin -> its parent (SPLUNK_HOME)
        return string.IsNullOrWhiteSpace(home) ? null : home.TrimEnd('\\', '/');
    }

    /// <summary>Splunk Web UI config (local/ - the new TELDABEX config we author).</summary>
    public static string WebLocalConf(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "system", "local", "web.conf");
    /// <summary>Splunk Web UI factory/demo config (default/ - read-only reference).</summary>
    public static string WebDefaultConf(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "system", "default", "web.conf");
    /// <summary>HTTP Event Collector config (local/ - the new TELDABEX config we author).</summary>
    public static string HecLocalConf(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "apps", "splunk_httpinput", "local", "inputs.conf");
    /// <summary>HTTP Event Collector factory/demo config (default/ - read-only reference).</summary>
    public static string HecDefaultConf(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "apps", "splunk_httpinput", "default", "inputs.conf");
    /// <summary>Management listener SSL config (local/ - the new TELDABEX config we author).</summary>
    public static string MgmtLocalConf(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "system", "local", "server.conf");
    /// <summary>Management listener factory/demo SSL config (default/ - read-only reference).</summary>
    public static string MgmtDefaultConf(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "system", "default", "server.conf");
    /// <summary>
    /// The conventional TELDABEX certificate directory, under <c>etc/auth</c> beside the stock
    /// certificates.
    /// </summary>
    public static string DefaultCertDir(string splunkHome, SplunkPlatform p)
        => JoinPath(p, splunkHome, "etc", "auth", "teldabex");

    /// <summary>
    /// Segments are joined verbatim, with no normalising. A segment that already holds separators,
    /// such as "var\\log\\splunk\\splunkd.log" in the Windows health check, passes through
    /// unchanged.
    /// </summary>
    private static string JoinPath(SplunkPlatform p, params string[] segments)
        => p == SplunkPlatform.Windows ? string.Join('\\', segments) : string.Join('/', segments);

    /// <summary>
    /// Raw string literals and AppendLine can carry "\r\n" depending on the build and host, and a
    /// remote POSIX shell would treat the "\r" as part of each command. Every Linux script is
    /// therefore passed through here before it is returned.
    /// </summary>
    private static string NormalizeToLf(string script) => script.Replace("\r\n", "\n").Replace("\r", "\n");

    /// <summary>Escapes a value for use inside a single-quoted POSIX shell string.</summary>
    private static string Sh(string? value) => (value ?? "").Replace("'", "'\\''");

    /// <summary>
    /// Escapes a value for use inside a single-quoted PowerShell string. PowerShell also treats the
    /// typographic single quotes as quote characters, so those are doubled as well.
    /// </summary>
    private static string Ps(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in value ?? "")
        {
            sb.Append(c);
            // Each quote-like character is written twice, so "it's" becomes "it''s". The result is
            // only valid between single quotes that the caller writes. Null yields "".
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Paths this surface's certificate files are actually deployed to. <paramref name="configuredCert"/>/
    /// <paramref name="configuredKey"/> are what the operator typed (null on Splunk). When neither is set,
    /// rather than unconditionally falling back to the conventional <c>etc/auth/teldabex/</c> path (which
    /// would silently overwrite wherever the instance was already configured to look), this adopts the
    /// path the runtime config already reports. The <c>local/</c> config file itself is always authored.
    /// </summary>
    public static ResolvedSurfacePaths ResolveSurfacePaths(
        string? configuredCert,
        string? configuredKey,
        DiscoveredSurface? discovered,
        string defaultCertFileName,
        string? defaultKeyFileName,
        string splunkHome,
        SplunkPlatform platform)
    {
        // Operator-typed values win outright; blank strings are treated as not given.
        string? cert = string.IsNullOrWhiteSpace(configuredCert) ? null : configuredCert;
        string? key = string.IsNullOrWhiteSpace(configuredKey) ? null : configuredKey;
        var adopted = false;

        // Only adopt the current path when it does NOT look like Splunk's own factory/demo cert
        // (path under `etc/auth/server.pem`): that is the stock placement, not a deliberate custom
        // path, so deploying to the conventional `etc/auth/teldabex/` directory instead leaves it alone.
        if (cert == null && discovered is { CertPathConfigured: true } && !IsSharedServerPem(discovered.ServerCertPath))
        {
            cert = discovered.ServerCertPath;
            adopted = true;
            // The key is adopted only for surfaces that use a separate key file (a non-null
            // defaultKeyFileName). If the discovered key is empty, the key falls back to the
            // teldabex directory below while the cert stays at the adopted path.
            if (key == null && defaultKeyFileName != null && !string.IsNullOrWhiteSpace(discovered.PrivKeyPath))
                key = discovered.PrivKeyPath;
        }

        var conventionalDir = DefaultCertDir(splunkHome, platform);
        // Fallback: with splunkHome "/opt/splunk" on Linux, the cert becomes
        // "/opt/splunk/etc/auth/teldabex/" plus defaultCertFileName. A combined-file surface passes
        // a null defaultKeyFileName and keeps a null key.
        cert ??= JoinPath(platform, conventionalDir, defaultCertFileName);
        if (defaultKeyFileName != null) key ??= JoinPath(platform, conventionalDir, defaultKeyFileName);

        // Expansion runs on every path, whether typed, adopted or conventional. For example,
        // "$SPLUNK_HOME/etc/auth/mycerts/web.pem" with home "/opt/splunk" becomes
        // "/opt/splunk/etc/auth/mycerts/web.pem". The adopted flag reports whether the cert path
        // came from the instance.
        return new ResolvedSurfacePaths(ExpandSplunkHome(cert, splunkHome), key == null ? null : ExpandSplunkHome(key, splunkHome), adopted);
    }

    /// <summary>
    /// Substitutes the literal <c>$SPLUNK_HOME</c> in a configured path with the actual home,
    /// so the scripts work with absolute paths.
    /// </summary>
    public static string ExpandSplunkHome(string path, string splunkHome)
        => path.Replace("$SPLUNK_HOME", splunkHome, StringComparison.Ordinal);

    /// <summary>
    /// Any platform value other than Windows gets the Linux script.
    /// </summary>
    public static string BuildDiscoveryScript(SplunkPlatform platform, string splunkHome)
        => platform == SplunkPlatform.Windows
            ? BuildWindowsDiscoveryScript(splunkHome)
            : BuildLinuxDiscoveryScript(splunkHome);

    private static string BuildLinuxDiscoveryScript(string splunkHome)
    {
        // These conf paths are built from the splunkHome argument, and the script echoes them back
        // unchanged. The Linux path is therefore never re-derived on the host, unlike the Windows
        // script.
        var webLocal = WebLocalConf(splunkHome, SplunkPlatform.Linux);
        var hecLocal = HecLocalConf(splunkHome, SplunkPlatform.Linux);
        var mgmtLocal = MgmtLocalConf(splunkHome, SplunkPlatform.Linux);
        var splunkExe = JoinPath(SplunkPlatform.Linux, splunkHome, "bin", "splunk");

        // Each btool --debug line begins with the file that supplied the setting. get_val takes
        // the last line whose key is preceded by start or whitespace and strips everything up to
        // the first "="; get_src keeps only the text before the key. Example:
        // "/opt/splunk/etc/system/local/web.conf   serverCert = /x/web.pem" gives
        // WEB_CERT=/x/web.pem and WEB_CERT_SRC=/opt/splunk/etc/system/local/web.conf. The btool
        // error output is discarded, so a failing btool prints empty values, which
        // ParseDiscoveryOutput reads as null.
        return NormalizeToLf($$"""
get_val() {
  key="$1"; blob="$2"
  echo "$blob" | grep -E "(^|[[:space:]])$key[[:space:]]*=" | tail -1 | sed -E 's/^[^=]*=[[:space:]]*//'
}
# The source file btool --debug prints in front of the winning line. Kept because
# "btool reported a value" does NOT mean "the operator chose it" -- Splunk's own
# system/default files set serverCert for web and sslConfig, so provenance is the only
# way to tell a factory default from a deliberate custom path.
get_src() {
  key="$1"; blob="$2"
  echo "$blob" | grep -E "(^|[[:space:]])$key[[:space:]]*=" | tail -1 | sed -E "s/[[:space:]]*$key[[:space:]]*=.*$//"
}
WEB_BTOOL=$(sudo '{{Sh(splunkExe)}}' btool web list settings --debug 2>/dev/null)
HEC_BTOOL=$(sudo '{{Sh(splunkExe)}}' btool inputs list http --debug 2>/dev/null)
SSLCFG_BTOOL=$(sudo '{{Sh(splunkExe)}}' btool server list sslConfig --debug 2>/dev/null)
KV_BTOOL=$(sudo '{{Sh(splunkExe)}}' btool server list kvstore --debug 2>/dev/null)
echo "{{DiscoveryBeginMarker}}"
echo 'WEB_CONFIG_FILE={{Sh(webLocal)}}'
echo "WEB_SSL=$(get_val enableSplunkWebSSL "$WEB_BTOOL")"
echo "WEB_PORT=$(get_val httpport "$WEB_BTOOL")"
echo "WEB_CERT=$(get_val serverCert "$WEB_BTOOL")"
echo "WEB_KEY=$(get_val privKeyPath "$WEB_BTOOL")"
echo "WEB_CERT_SRC=$(get_src serverCert "$WEB_BTOOL")"
echo 'HEC_CONFIG_FILE={{Sh(hecLocal)}}'
echo "HEC_DISABLED=$(get_val disabled "$HEC_BTOOL")"
echo "HEC_SSL=$(get_val enableSSL "$HEC_BTOOL")"
echo "HEC_PORT=$(get_val port "$HEC_BTOOL")"
echo "HEC_CERT=$(get_val serverCert "$HEC_BTOOL")"
echo "HEC_KEY=$(get_val privKeyPath "$HEC_BTOOL")"
echo "HEC_CERT_SRC=$(get_src serverCert "$HEC_BTOOL")"
echo 'MGMT_CONFIG_FILE={{Sh(mgmtLocal)}}'
echo "MGMT_CERT=$(get_val serverCert "$SSLCFG_BTOOL")"
echo "MGMT_CERT_SRC=$(get_src serverCert "$SSLCFG_BTOOL")"
echo "MGMT_REQUIRE_CLIENT_CERT=$(get_val requireClientCert "$SSLCFG_BTOOL")"
echo "MGMT_HOST_PORT=$(get_val mgmtHostPort "$WEB_BTOOL")"
echo "KV_DISABLED=$(get_val disabled "$KV_BTOOL")"
echo "KV_VERIFY=$(get_val sslVerifyServerCert "$KV_BTOOL")"
echo "KV_CERT=$(get_val serverCert "$KV_BTOOL")"
echo 'SPLUNK_HOME={{Sh(splunkHome)}}'
echo "{{DiscoveryEndMarker}}"
""");
    }

    /// <summary>
    /// The PowerShell twin of the Linux discovery script, emitting the same keys between the same
    /// markers. It first re-derives the install root from the splunkd service's PathName with the
    /// same regex as ParseSplunkHomeFromServicePath, keeping the argument only when that fails.
    /// Every conf path and the SPLUNK_HOME line then use that resolved root, so ResolvedSplunkHome
    /// can differ from the home passed in. btool output is joined with Out-String, split on "`n",
    /// and trimmed, which removes stray "\r".
    /// </summary>
    private static string BuildWindowsDiscoveryScript(string splunkHome)
    {
        // String concat rather than an interpolated raw string: PowerShell's own regex
        // metacharacters and escapes ("\s*", "[^=]*", "`n") stay readable as plain literals.
        return "function Get-SplunkVal($key, $blob) {\n"
             + "  $m = $blob -split \"`n\" | Select-String -Pattern \"(^|\\s)$key\\s*=\" | Select-Object -Last 1\n"
             + "  if ($m) { return ($m.Line -replace '^[^=]*=\\s*','').Trim() }\n"
             + "  return \"\"\n"
             + "}\n"
             + "# The source file btool --debug prints in front of the winning line. Kept because\n"
             + "# \"btool reported a value\" does NOT mean \"the operator chose it\" - Splunk's own\n"
             + "# system/default files set serverCert for web and sslConfig, so provenance is the only\n"
             + "# way to tell a factory default from a deliberate custom path.\n"
             + "function Get-SplunkSrc($key, $blob) {\n"
             + "  $m = $blob -split \"`n\" | Select-String -Pattern \"(^|\\s)$key\\s*=\" | Select-Object -Last 1\n"
             + "  if ($m) { return ($m.Line -replace \"\\s*$key\\s*=.*$\",'').Trim() }\n"
             + "  return \"\"\n"
             + "}\n"
             + "# Resolve the install root from the splunkd service's own image path. The operator-supplied\n"
             + "# value is only a fallback: a real install was found at D:\\Splunk, nothing like the\n"
             + "# C:\\Program Files\\Splunk default, so the field cannot be trusted. Get-CimInstance, not\n"
             + "# wmic - wmic is deprecated and already absent from current Windows builds.\n"
             + "$svcPath = (Get-CimInstance Win32_Service -Filter \"Name='splunkd'\" -ErrorAction SilentlyContinue).PathName\n"
             + $"$resolvedHome = '{Ps(splunkHome)}'\n"
             + "if ($svcPath -match '^\\s*\"?(?<exe>.*?splunkd\\.exe)\"?') {\n"
             + "  $exe = $Matches['exe'].Trim()\n"
             + "  $cand = Split-Path (Split-Path $exe -Parent) -Parent\n"
             + "  if ($cand) { $resolvedHome = $cand }\n"
             + "}\n"
             + "$splunkExe = Join-Path $resolvedHome 'bin\\splunk.exe'\n"
             + "$webBtool    = & $splunkExe btool web list settings --debug 2>$null | Out-String\n"
             + "$hecBtool    = & $splunkExe btool inputs list http --debug 2>$null | Out-String\n"
             + "$sslCfgBtool = & $splunkExe btool server list sslConfig --debug 2>$null | Out-String\n"
             + "$kvBtool     = & $splunkExe btool server list kvstore --debug 2>$null | Out-String\n"
             + "Write-Output \"" + DiscoveryBeginMarker + "\"\n"
             + "Write-Output (\"WEB_CONFIG_FILE=\" + (Join-Path $resolvedHome 'etc\\system\\local\\web.conf'))\n"
             + "Write-Output (\"WEB_SSL=\" + (Get-SplunkVal \"enableSplunkWebSSL\" $webBtool))\n"
             + "Write-Output (\"WEB_PORT=\" + (Get-SplunkVal \"httpport\" $webBtool))\n"
             + "Write-Output (\"WEB_CERT=\" + (Get-SplunkVal \"serverCert\" $webBtool))\n"
             + "Write-Output (\"WEB_KEY=\" + (Get-SplunkVal \"privKeyPath\" $webBtool))\n"
             + "Write-Output (\"WEB_CERT_SRC=\" + (Get-SplunkSrc \"serverCert\" $webBtool))\n"
             + "Write-Output (\"HEC_CONFIG_FILE=\" + (Join-Path $resolvedHome 'etc\\apps\\splunk_httpinput\\local\\inputs.conf'))\n"
             + "Write-Output (\"HEC_DISABLED=\" + (Get-SplunkVal \"disabled\" $hecBtool))\n"
             + "Write-Output (\"HEC_SSL=\" + (Get-SplunkVal \"enableSSL\" $hecBtool))\n"
             + "Write-Output (\"HEC_PORT=\" + (Get-SplunkVal \"port\" $hecBtool))\n"
             + "Write-Output (\"HEC_CERT=\" + (Get-SplunkVal \"serverCert\" $hecBtool))\n"
             + "Write-Output (\"HEC_KEY=\" + (Get-SplunkVal \"privKeyPath\" $hecBtool))\n"
             + "Write-Output (\"HEC_CERT_SRC=\" + (Get-SplunkSrc \"serverCert\" $hecBtool))\n"
             + "Write-Output (\"MGMT_CONFIG_FILE=\" + (Join-Path $resolvedHome 'etc\\system\\local\\server.conf'))\n"
             + "Write-Output (\"MGMT_CERT=\" + (Get-SplunkVal \"serverCert\" $sslCfgBtool))\n"
             + "Write-Output (\"MGMT_CERT_SRC=\" + (Get-SplunkSrc \"serverCert\" $sslCfgBtool))\n"
             + "Write-Output (\"MGMT_REQUIRE_CLIENT_CERT=\" + (Get-SplunkVal \"requireClientCert\" $sslCfgBtool))\n"
             + "Write-Output (\"MGMT_HOST_PORT=\" + (Get-SplunkVal \"mgmtHostPort\" $webBtool))\n"
             + "Write-Output (\"KV_DISABLED=\" + (Get-SplunkVal \"disabled\" $kvBtool))\n"
             + "Write-Output (\"KV_VERIFY=\" + (Get-SplunkVal \"sslVerifyServerCert\" $kvBtool))\n"
             + "Write-Output (\"KV_CERT=\" + (Get-SplunkVal \"serverCert\" $kvBtool))\n"
             + "Write-Output (\"SPLUNK_HOME=\" + $resolvedHome)\n"
             + "Write-Output \"" + DiscoveryEndMarker + "\"";
    }

    public static SplunkDiscoveryResult ParseDiscoveryOutput(string output)
    {
        // A later line with the same key overwrites an earlier one.
        var values = new Dictionary<string, string>();
        var inBlock = false;
        foreach (var rawLine in output.Split('\n'))
        {
            // Trimming first lets marker lines match even when they carry indentation or a Windows
            // line ending.
            var line = rawLine.Trim().TrimEnd('\r');
            if (line == DiscoveryBeginMarker) { inBlock = true; continue; }
            if (line == DiscoveryEndMarker) { inBlock = false; continue; }
            // A second begin/end pair would simply add more values into the same dictionary.
            if (!inBlock) continue;
            var eq = line.IndexOf('=');
            // Lines with no "=" or starting with "=" carry no key and are skipped.
            if (eq <= 0) continue;
            // The split happens at the first "=", so a value may itself contain "=".
            values[line[..eq]] = line[(eq + 1)..].Trim();
        }

        // A missing key and an empty value (for example "WEB_CERT=") both read as null, so "not
        // configured" has a single representation.
        string? Str(string key) => values.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

        // Only these six exact spellings are recognised; "TRUE", "yes" or "2" yield null, which
        // callers see as unknown rather than false.
        bool? ParseBool(string key) => Str(key) switch
        {
            "1" or "true" or "True" => true,
            "0" or "false" or "False" => false,
            _ => null,
        };

        // A non-numeric or missing port gives null rather than zero.
        int? ParseInt(string key) => int.TryParse(Str(key), out var n) ? n : null;

        var web = new DiscoveredSurface(
            ConfigFile: Str("WEB_CONFIG_FILE") ?? "",
            SslOn: ParseBool("WEB_SSL"),
            Port: ParseInt("WEB_PORT"),
            ServerCertPath: Str("WEB_CERT"),
            PrivKeyPath: Str("WEB_KEY"),
            SourceFile: Str("WEB_CERT_SRC"));

        // A disabled collector reports SSL as off whatever enableSSL says. For example,
        // HEC_DISABLED=1 with HEC_SSL=1 gives false. With HEC_DISABLED=0 or missing, the value is
        // whatever HEC_SSL parses to.
        var hecSslOn = ParseBool("HEC_DISABLED") == true ? false : ParseBool("HEC_SSL");
        var hec = new DiscoveredSurface(
            ConfigFile: Str("HEC_CONFIG_FILE") ?? "",
            SslOn: hecSslOn,
            Port: ParseInt("HEC_PORT"),
            ServerCertPath: Str("HEC_CERT"),
            PrivKeyPath: Str("HEC_KEY"),
            SourceFile: Str("HEC_CERT_SRC"));

        // Discovery does not read SSL state, port or key for the management listener, so those
        // stay null here. The port comes from mgmtHostPort below.
        var mgmt = new DiscoveredSurface(
            ConfigFile: Str("MGMT_CONFIG_FILE") ?? "",
            SslOn: null,
            Port: null,
            ServerCertPath: Str("MGMT_CERT"),
            PrivKeyPath: null,
            SourceFile: Str("MGMT_CERT_SRC"));

        var mgmtHostPort = Str("MGMT_HOST_PORT");
        int? mgmtPort = null;
        if (mgmtHostPort is not null)
        {
            var lastColon = mgmtHostPort.LastIndexOf(':');
            if (int.TryParse(mgmtHostPort[(lastColon + 1)..], out var p)) mgmtPort = p;
        }

        return new SplunkDiscoveryResult(web, hec, ParseBool("MGMT_REQUIRE_CLIENT_CERT"), MgmtPort: mgmtPort, ResolvedSplunkHome: Str("SPLUNK_HOME"), Mgmt: mgmt, KvStoreDisabled: ParseBool("KV_DISABLED"), KvStoreVerify: ParseBool("KV_VERIFY"), KvStoreCert: Str("KV_CERT"));
    }

    /// <summary>
    /// windowsServiceAccount is used only by the Windows script; Linux files are always given to
    /// root.
    /// </summary>
    public static string BuildDeployScript(
        SplunkPlatform platform,
        string stagedBundlePath,
        string stagedKeyPath,
        string? stagedCombinedPath,
        IReadOnlyList<SurfaceDeployPlan> surfaces,
        string? windowsServiceAccount)
        => platform == SplunkPlatform.Windows
            ? BuildWindowsDeployScript(stagedBundlePath, stagedKeyPath, stagedCombinedPath, surfaces, windowsServiceAccount)
            : BuildLinuxDeployScript(stagedBundlePath, stagedKeyPath, stagedCombinedPath, surfaces);

    /// <summary>Backs up, copies certs into place, then upserts the conf keys, per surface.</summary>
    private static string BuildLinuxDeployScript(
        string stagedBundlePath,
        string stagedKeyPath,
        string? stagedCombinedPath,
        IReadOnlyList<SurfaceDeployPlan> surfaces)
    {
        var sb = new StringBuilder();
        // The helper functions are emitted first because every surface block below calls them.
        sb.AppendLine(LinuxUpsertIniFunction);
        // One stamp for the whole run, so every backup made in this run shares the same
        // ".teldabex-bak-<yyyymmddHHMMSS>" suffix.
        sb.AppendLine("STAMP=$(date +%Y%m%d%H%M%S)");
        var bundleQ = Sh(stagedBundlePath);
        var stagedKeyQ = Sh(stagedKeyPath);
        // Sh maps a null combined path to an empty string; only combined-file surfaces read this
        // value.
        var combinedQ = Sh(stagedCombinedPath);

        foreach (var s in surfaces)
        {
            // cp's own error output (e.g. "omitting directory") is captured, otherwise the
            // per-surface error message has nothing useful to report.
            var errVar = "CP_ERR_" + s.SurfaceName;
            var certQ = Sh(s.ServerCertPath);
            var keyQ = Sh(s.PrivKeyPath);
            var confQ = Sh(s.ConfigFile);
            var secQ = Sh(s.Section);
            sb.AppendLine($"# ── {s.SurfaceName} ──");
            // A combined surface uses one file that holds both cert and key, so no privKeyPath is
            // written and no key file is backed up.
            if (s.CombinedFile)
            {
                sb.AppendLine($"mkdir -p \"$(dirname '{certQ}')\" 2>&1");
                // A backup is taken only when a file already exists, and the "&&" keeps a missing
                // file from being an error. "cp -p" keeps the old mode and owner on the backup.
                sb.AppendLine($"[ -f '{certQ}' ] && cp -p '{certQ}' '{certQ}.teldabex-bak-'\"$STAMP\"");
                // The redirect order sends cp's error output into the variable and discards its
                // normal output, so the variable holds only error text.
                sb.AppendLine($"{errVar}=$(cp '{combinedQ}' '{certQ}' 2>&1 1>/dev/null)");
                // A chown failure is silenced, while chmod 600 still restricts the file to its
                // owner.
                sb.AppendLine($"chown root:root '{certQ}' 2>/dev/null; chmod 600 '{certQ}'");
                sb.AppendLine($"upsert_ini '{confQ}' '{secQ}' serverCert '{certQ}'");
            }
            else
            {
                sb.AppendLine($"mkdir -p \"$(dirname '{certQ}')\" \"$(dirname '{keyQ}')\" 2>&1");
                sb.AppendLine($"[ -f '{certQ}' ] && cp -p '{certQ}' '{certQ}.teldabex-bak-'\"$STAMP\"");
                sb.AppendLine($"[ -f '{keyQ}' ] && cp -p '{keyQ}' '{keyQ}.teldabex-bak-'\"$STAMP\"");
                // The key is copied only if the cert copy succeeded, and the error text from
                // either copy lands in the same variable.
                sb.AppendLine($"{errVar}=$( {{ cp '{bundleQ}' '{certQ}' && cp '{stagedKeyQ}' '{keyQ}'; }} 2>&1 1>/dev/null )");
                sb.AppendLine($"chown root:root '{certQ}' '{keyQ}' 2>/dev/null; chmod 600 '{certQ}' '{keyQ}'");
                sb.AppendLine($"upsert_ini '{confQ}' '{secQ}' serverCert '{certQ}'");
                sb.AppendLine($"upsert_ini '{confQ}' '{secQ}' privKeyPath '{keyQ}'");
            }
            // Keys are inserted unquoted and only values are escaped, so keys must be plain conf
            // key names.
            foreach (var (key, value) in s.ExtraKeys)
                sb.AppendLine($"upsert_ini '{confQ}' '{secQ}' {key} '{Sh(value)}'");
            // A null KeysToRemove emits nothing.
            foreach (var key in s.KeysToRemove ?? [])
                sb.AppendLine($"remove_ini_key '{confQ}' '{secQ}' {key}");
            // Report the captured error so a failure is diagnosable from the run log alone.
            sb.AppendLine($"if [ -f '{certQ}' ] && [ -z \"${errVar}\" ]; then echo 'SURFACE_OK:{s.SurfaceName}'; else echo \"SURFACE_FAIL:{s.SurfaceName}:file not present after copy - $(printf '%s' \"${errVar}\" | tr '\\n' ' ')\"; fi");
        }

        // The staged files are removed only after every surface has copied from them, because all
        // surfaces share the same staged bundle and key.
        sb.AppendLine(
            $"rm -f '{bundleQ}' '{stagedKeyQ}'"
            + (stagedCombinedPath is not null ? $" '{combinedQ}'" : ""));
        sb.AppendLine("echo 'TELDABEX_SPLUNK_DEPLOY_DONE'");

        return NormalizeToLf(sb.ToString());
    }

    private static string BuildWindowsDeployScript(
        string stagedBundlePath,
        string stagedKeyPath,
        string? stagedCombinedPath,
        IReadOnlyList<SurfaceDeployPlan> surfaces,
        string? serviceAccount)
    {
        var sb = new StringBuilder();
        // Update-SplunkIni and Remove-SplunkIniKey must be defined before the per-surface lines
        // call them.
        sb.AppendLine(WindowsUpsertIniFunction);
        // Backup first, then copy. A digits-only stamp keeps the backup file names valid.
        sb.AppendLine("$stamp = Get-Date -Format 'yyyyMMddHHmmss'");
        // This defines $svcPrincipal, $svcSid and $svcAce, which every surface's icacls grant and
        // ACL check below read, so it has to come before the loop.
        sb.AppendLine(BuildWindowsServicePrincipalResolver(serviceAccount));

        foreach (var s in surfaces)
        {
            var certQ = Ps(s.ServerCertPath);
            var keyQ = Ps(s.PrivKeyPath);
            var confQ = Ps(s.ConfigFile);
            var secQ = Ps(s.Section);
            sb.AppendLine($"# ── {s.SurfaceName} ──");
            // $certDir is reused by the icacls grant and the ACL check. The cert's directory is
            // created here; for a separate key, the key's directory is created before its copy.
            sb.AppendLine($"$certDir = Split-Path -Path '{certQ}' -Parent");
            sb.AppendLine("if ($certDir -and -not (Test-Path -LiteralPath $certDir)) { New-Item -ItemType Directory -Path $certDir -Force | Out-Null }");
            sb.AppendLine($"if (Test-Path -LiteralPath '{certQ}') {{ Copy-Item -LiteralPath '{certQ}' -Destination ('{certQ}.teldabex-bak-' + $stamp) -Force }}");
            if (s.CombinedFile)
            {
                // Ps maps a null combined path to '', so a combined-file plan needs
                // stagedCombinedPath to be set.
                sb.AppendLine($"Copy-Item -LiteralPath '{Ps(stagedCombinedPath)}' -Destination '{certQ}' -Force");
            }
            else
            {
                sb.AppendLine($"$keyDir = Split-Path -Path '{keyQ}' -Parent");
                sb.AppendLine("if ($keyDir -and -not (Test-Path -LiteralPath $keyDir)) { New-Item -ItemType Directory -Path $keyDir -Force | Out-Null }");
                sb.AppendLine($"if (Test-Path -LiteralPath '{keyQ}') {{ Copy-Item -LiteralPath '{keyQ}' -Destination ('{keyQ}.teldabex-bak-' + $stamp) -Force }}");
                sb.AppendLine($"Copy-Item -LiteralPath '{Ps(stagedBundlePath)}' -Destination '{certQ}' -Force");
                sb.AppendLine($"Copy-Item -LiteralPath '{Ps(stagedKeyPath)}' -Destination '{keyQ}' -Force");
            }
            // Splunk runs as the configured service account and needs read on the cert files. Inheritance is
            // removed and the service account, SYSTEM and Administrators are granted explicitly, so splunkd is
            // never locked out of its own certificate. The service account is granted by SID where one resolved:
            // a name with a space (e.g. "Splunk Service Account") is not reliably parsed by icacls.
            sb.AppendLine("$aclOut = icacls $certDir /inheritance:r /grant \"${svcAce}:(OI)(CI)F\" /grant '*S-1-5-18:(OI)(CI)F' /grant '*S-1-5-32-544:(OI)(CI)F' 2>&1");
            // SURFACE_OK below only checks that the file exists, so an icacls failure is reported on its own.
            sb.AppendLine("if ($LASTEXITCODE -ne 0) {");
            // The script carries on after this report, so the same surface can still print
            // SURFACE_OK further down.
            sb.AppendLine($"  Write-Output ('SURFACE_FAIL:{s.SurfaceName}:could not secure the certificate directory (icacls exit ' + $LASTEXITCODE + '): ' + ($aclOut -join ' '))");
            sb.AppendLine("}");
            // And even when icacls exits 0, confirm the grant is really on the directory.
            sb.AppendLine("if ($svcSid) {");
            // This check runs only when a SID was resolved. Each ACE's identity is translated to a
            // SID and compared with the service account's.
            sb.AppendLine("  $granted = $false");
            sb.AppendLine("  try {");
            sb.AppendLine("    foreach ($ace in (Get-Acl -LiteralPath $certDir).Access) {");
            // An ACE whose identity cannot be translated counts as no match instead of stopping
            // the loop.
            sb.AppendLine("      try { $aceSid = $ace.IdentityReference.Translate([System.Security.Principal.SecurityIdentifier]).Value } catch { $aceSid = '' }");
            sb.AppendLine("      if ($aceSid -eq $svcSid) { $granted = $true }");
            sb.AppendLine("    }");
            // If reading the ACL fails altogether, the grant is treated as missing and the failure
            // line below is printed.
            sb.AppendLine("  } catch { $granted = $false }");
            sb.AppendLine("  if (-not $granted) {");
            sb.AppendLine($"    Write-Output ('SURFACE_FAIL:{s.SurfaceName}:the Splunk service account (' + $svcPrincipal + ') is not in the certificate directory ACL, so splunkd would be unable to read the certificate and would refuse to start. Directory: ' + $certDir)");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            sb.AppendLine($"Update-SplunkIni '{confQ}' '{secQ}' 'serverCert' '{certQ}'");
            // As on Linux, combined-file surfaces get no privKeyPath key.
            if (!s.CombinedFile)
                sb.AppendLine($"Update-SplunkIni '{confQ}' '{secQ}' 'privKeyPath' '{keyQ}'");
            // Unlike the Linux script, keys are escaped here too, because they sit inside single
            // quotes.
            foreach (var (key, value) in s.ExtraKeys)
                sb.AppendLine($"Update-SplunkIni '{confQ}' '{secQ}' '{Ps(key)}' '{Ps(value)}'");
            foreach (var key in s.KeysToRemove ?? [])
                sb.AppendLine($"Remove-SplunkIniKey '{confQ}' '{secQ}' '{Ps(key)}'");
            sb.AppendLine($"if (Test-Path -LiteralPath '{certQ}') {{ Write-Output 'SURFACE_OK:{s.SurfaceName}' }} else {{ Write-Output 'SURFACE_FAIL:{s.SurfaceName}:file not present after copy' }}");
        }

        var staged = new List<string> { stagedBundlePath, stagedKeyPath };
        if (stagedCombinedPath is not null) staged.Add(stagedCombinedPath);
        // -LiteralPath takes the comma-separated quoted paths as an array. SilentlyContinue keeps
        // an already-missing staged file from raising an error.
        sb.AppendLine($"Remove-Item -LiteralPath {string.Join(',', staged.Select(p => $"'{Ps(p)}'"))} -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("Write-Output 'TELDABEX_SPLUNK_DEPLOY_DONE'");
        // No LF normalising is applied to this script; PowerShell accepts either line ending.
        return sb.ToString();
    }

    public static string BuildRestartCommand(SplunkPlatform platform, string splunkHome, bool webOnly, string? adminAuth = null)
    {
        var splunk = platform == SplunkPlatform.Windows
            ? JoinPath(platform, splunkHome, "bin", "splunk.exe")
            : JoinPath(platform, splunkHome, "bin", "splunk");
        // -auth goes after the full verb ("restart splunkweb -auth ..."); restarting splunkweb
        // non-interactively needs admin credentials.
        var action = webOnly ? "restart splunkweb" : "restart";
        // Credentials are added only for a web-only restart. A full restart never includes
        // adminAuth, even when it is given.
        if (webOnly && !string.IsNullOrEmpty(adminAuth))
        {
            var escapedAuth = platform == SplunkPlatform.Windows
                ? Ps(adminAuth)
                : Sh(adminAuth);
            action += " -auth '" + escapedAuth + "'";
        }
        // Trace on Linux with home "/opt/splunk", webOnly true and adminAuth "a:b": the result is
        // "sudo '/opt/splunk/bin/splunk' restart splunkweb -auth 'a:b'". On Windows with webOnly
        // false: "& 'C:\Program Files\Splunk\bin\splunk.exe' restart".
        return platform == SplunkPlatform.Windows ? "& '" + Ps(splunk) + "' " + action : "sudo '" + Sh(splunk) + "' " + action;
    }

    /// <summary>
    /// Confirms splunkd came back after the restart. A rejected cert (splunkd exits with "pre-flight" /
    /// "did not generate the expected certificate") is surfaced explicitly by checking the service state.
    /// Without this the row reported DEPLOYED as soon as the copy finished even when the instance then
    /// refused to start serving.
    /// </summary>
    public static string BuildRestartVerificationScript(SplunkPlatform platform, string splunkHome)
        => platform == SplunkPlatform.Windows
            ? BuildWindowsRestartVerificationScript(splunkHome)
            : BuildLinuxRestartVerificationScript(splunkHome);

    // The Windows service is named "Splunkd"; it is located by that name.
    private static string BuildWindowsRestartVerificationScript(string splunkHome)
    {
        // Only read when the service is not running, to pull the recent certificate-related errors
        // from the log.
        var splunkd = JoinPath(SplunkPlatform.Windows, splunkHome, "var\\log\\splunk\\splunkd.log");
        var sb = new StringBuilder();
        sb.AppendLine("$svc = $null");
        // Up to 60 polls with 3 seconds between them, so about three minutes before the service is
        // judged not running.
        sb.AppendLine("for ($i = 0; $i -lt 60; $i++) {");
        sb.AppendLine("  $svc = Get-Service -Name 'Splunkd' -ErrorAction SilentlyContinue");
        sb.AppendLine("  if ($svc -and $svc.Status -eq 'Running') { break }");
        sb.AppendLine("  Start-Sleep -Seconds 3");
        sb.AppendLine("}");
        // A missing service is reported as its own failure, separate from a service that exists
        // but is stopped.
        sb.AppendLine("if (-not $svc) {");
        sb.AppendLine($"  Write-Output '{HealthFailPrefix}the Splunkd service could not be found on this host.'");
        sb.AppendLine("} elseif ($svc.Status -ne 'Running') {");
        sb.AppendLine("  $reason = \"splunkd did not come back after the restart (service state: $($svc.Status)).\"");
        sb.AppendLine($"  $log = '{Ps(splunkd)}'");
        sb.AppendLine("  if (Test-Path -LiteralPath $log) {");
        // Only the last 120 log lines are searched, and at most the last three matches are kept,
        // joined with " || " so the reason stays on one line.
        sb.AppendLine("    $hits = Get-Content -LiteralPath $log -Tail 120 -ErrorAction SilentlyContinue |");
        sb.AppendLine("              Select-String -Pattern 'pre-flight|did not generate the expected certificate|SSL certificate generation failed|ERROR' |");
        sb.AppendLine("              Select-Object -Last 3");
        sb.AppendLine("    if ($hits) { $reason += ' splunkd.log: ' + (($hits | ForEach-Object { $_.Line.Trim() }) -join ' || ') }");
        sb.AppendLine("  }");
        sb.AppendLine($"  Write-Output ('{HealthFailPrefix}' + $reason)");
        sb.AppendLine("} else {");
        sb.AppendLine($"  Write-Output '{HealthOkMarker}'");
        sb.AppendLine("}");
        // TrimEnd drops AppendLine's final newline so the script ends on its last statement.
        return sb.ToString().TrimEnd();
    }

    private static string BuildLinuxRestartVerificationScript(string splunkHome)
    {
        var splunk = JoinPath(SplunkPlatform.Linux, splunkHome, "bin", "splunk");
        var sb = new StringBuilder();
        sb.AppendLine("ok=0");
        // Same budget as Windows: 60 checks at 3-second intervals.
        sb.AppendLine("for i in $(seq 1 60); do");
        // Success is decided by grepping "splunkd is running" in the status output; the exit code
        // of status is not used.
        sb.AppendLine($"  if sudo '{Sh(splunk)}' status 2>/dev/null | grep -q 'splunkd is running'; then ok=1; break; fi");
        sb.AppendLine("  sleep 3");
        sb.AppendLine("done");
        sb.AppendLine("if [ \"$ok\" = \"1\" ]; then");
        sb.AppendLine($"  echo '{HealthOkMarker}'");
        sb.AppendLine("else");
        // On timeout, the first three status lines are folded into one line so the failure message
        // stays a single output line.
        sb.AppendLine($"  st=$(sudo '{Sh(splunk)}' status 2>&1 | head -3 | tr '\\n' ' ')");
        sb.AppendLine($"  echo \"{HealthFailPrefix}splunkd did not come back after the restart. splunk status: $st\"");
        sb.AppendLine("fi");
        return NormalizeToLf(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Resolves the account splunkd actually runs as so the certificate directory can be granted to
    /// it. The operator-supplied value is only a fallback: on at least one validated install the
    /// service runs as "Splunk Service Account" while the surface row carried the built-in default
    /// "NT AUTHORITY\SYSTEM", and granting SYSTEM instead would have left splunkd unable to read its
    /// own certificate. Reads <c>Win32_Service.StartName</c> and prefers that.
    /// </summary>
    private static string BuildWindowsServicePrincipalResolver(string? configuredServiceAccount)
    {
        // The fallback is normalised the same way as a runtime StartName and has its single quotes
        // doubled for the PowerShell literal. An empty configured account becomes NT
        // AUTHORITY\SYSTEM.
        var fallback = NormaliseWindowsPrincipal(configuredServiceAccount).Replace("'", "''");
        var sb = new StringBuilder();
        sb.AppendLine("$svcPrincipal = $null");
        // Any lookup error is swallowed, leaving $svcPrincipal null so the fallback on the next
        // line applies.
        sb.AppendLine("try { $svcPrincipal = (Get-CimInstance Win32_Service -Filter \"Name='Splunkd'\" -ErrorAction Stop).StartName } catch { }");
        sb.AppendLine($"if ([string]::IsNullOrWhiteSpace($svcPrincipal)) {{ $svcPrincipal = '{fallback}' }}");
        sb.AppendLine("$svcPrincipal = $svcPrincipal.Trim()");
        // StartName reports built-in accounts by short names (LocalSystem, "NT AUTHORITY\NetworkService").
        // Map them to names NTAccount can translate, otherwise no SID resolves for the service account.
        sb.AppendLine("if ($svcPrincipal -ieq 'LocalSystem' -or $svcPrincipal -ieq 'SYSTEM' -or $svcPrincipal -ieq '.\\LocalSystem' -or $svcPrincipal -ieq 'NT AUTHORITY\\LocalSystem') { $svcPrincipal = 'NT AUTHORITY\\SYSTEM' }");
        sb.AppendLine("elseif ($svcPrincipal -ieq 'LocalService' -or $svcPrincipal -ieq 'NT AUTHORITY\\LocalService') { $svcPrincipal = 'NT AUTHORITY\\LOCAL SERVICE' }");
        sb.AppendLine("elseif ($svcPrincipal -ieq 'NetworkService' -or $svcPrincipal -ieq 'NT AUTHORITY\\NetworkService') { $svcPrincipal = 'NT AUTHORITY\\NETWORK SERVICE' }");
        sb.AppendLine("$svcSid = $null");
        // Translation fails for a name the host cannot resolve, and $svcSid then stays null. The
        // grant falls back to the plain name and the ACL check is skipped.
        sb.AppendLine("try { $svcSid = (New-Object System.Security.Principal.NTAccount($svcPrincipal)).Translate([System.Security.Principal.SecurityIdentifier]).Value } catch { }");
        // Grant by SID where one resolved ("*S-1-..." form); fall back to the plain name otherwise.
        sb.AppendLine("$svcAce = if ($svcSid) { '*' + $svcSid } else { $svcPrincipal }");
        // Printed first so the run log shows which account was granted and whether its SID
        // resolved.
        sb.AppendLine("Write-Output ('SVCPRINCIPAL:' + $svcPrincipal + ' sid=' + $(if ($svcSid) { $svcSid } else { 'unresolved' }))");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Maps the spellings of Windows' built-in service accounts to the names icacls recognises
    /// without any lookup. An empty value falls back to NT AUTHORITY\SYSTEM.
    /// </summary>
    public static string NormaliseWindowsPrincipal(string? serviceAccount)
    {
        // Trace: "  localsystem " trims to "localsystem", which matches case-insensitively and
        // returns "NT AUTHORITY\SYSTEM". A domain account such as "CORP\svc" is returned trimmed
        // but otherwise unchanged. The PowerShell resolver repeats the same mapping at runtime, so
        // the two lists must change together.
        var account = (serviceAccount ?? "").Trim();
        if (account.Length == 0) return "NT AUTHORITY\\SYSTEM";
        if (account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
            || account.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
            || account.Equals(".\\LocalSystem", StringComparison.OrdinalIgnoreCase)
            || account.Equals("NT AUTHORITY\\LocalSystem", StringComparison.OrdinalIgnoreCase))
            return "NT AUTHORITY\\SYSTEM";
        if (account.Equals("LocalService", StringComparison.OrdinalIgnoreCase)
            || account.Equals("NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase))
            return "NT AUTHORITY\\LOCAL SERVICE";
        if (account.Equals("NetworkService", StringComparison.OrdinalIgnoreCase)
            || account.Equals("NT AUTHORITY\\NetworkService", StringComparison.OrdinalIgnoreCase))
            return "NT AUTHORITY\\NETWORK SERVICE";
        return account;
    }

    // Section-aware key upsert/removal for Splunk .conf files: replaces the key in place, appends it
    // to its section, or creates the section when absent.
    private const string LinuxUpsertIniFunction = """
upsert_ini() {
  f="$1"; section="$2"; key="$3"; val="$4"
  mkdir -p "$(dirname "$f")"
  touch "$f"
  awk -v section="$section" -v key="$key" -v val="$val" '
    BEGIN { insec=0; keydone=0; secfound=0 }
    /^\[.*\]$/ {
      if (insec && !keydone) { print key " = " val; keydone=1 }
      insec = ($0 == "[" section "]")
      if (insec) secfound=1
      print
      next
    }
    {
      if (insec && !keydone && $0 ~ ("^[ \t]*" key "[ \t]*=")) {
        print key " = " val
        keydone=1
        next
      }
      print
    }
    END {
      if (insec && !keydone) { print key " = " val }
      else if (!secfound) { print "[" section "]"; print key " = " val }
    }
  ' "$f" > "$f.teldabex.tmp" && mv "$f.teldabex.tmp" "$f"
}
remove_ini_key() {
  f="$1"; section="$2"; key="$3"
  [ -f "$f" ] || return 0
  awk -v section="$section" -v key="$key" '
    /^\[.*\]$/ { insec = ($0 == "[" section "]"); print; next }
    { if (insec && $0 ~ ("^[ \t]*" key "[ \t]*=")) next; print }
  ' "$f" > "$f.teldabex.tmp" && mv "$f.teldabex.tmp" "$f"
}
""";

    /// <summary>
    /// Same algorithm as the awk in upsert_ini. Lines are copied through while tracking whether the
    /// current section header equals "[Section]" exactly. The first matching key line in that
    /// section is replaced and later duplicates are left alone. If the section ends without the
    /// key, the key is written just before the next header or at the end of the file, and a missing
    /// section is appended with the key. Example: "[settings]", "httpport = 8000", "[other]"
    /// upserting serverCert gives "serverCert = x" right before "[other]". A header with different
    /// case or spacing counts as a different section.
    /// </summary>
    private const string WindowsUpsertIniFunction = """
function Update-SplunkIni($Path, $Section, $Key, $Value) {
  $dir = Split-Path -Path $Path -Parent
  if ($dir -and -not (Test-Path -LiteralPath $dir)) { New-Item -ItemType Directory -Path $dir -Force | Out-Null }
  $lines = @()
  if (Test-Path -LiteralPath $Path) { $lines = @(Get-Content -LiteralPath $Path -Encoding UTF8) }
  $out = New-Object System.Collections.Generic.List[string]
  $inSec = $false; $keyDone = $false; $secFound = $false
  foreach ($line in $lines) {
    if ($line -match '^\[.*\]$') {
      if ($inSec -and -not $keyDone) { $out.Add("$Key = $Value"); $keyDone = $true }
      $inSec = ($line -eq "[$Section]")
      if ($inSec) { $secFound = $true }
      $out.Add($line)
      continue
    }
    if ($inSec -and -not $keyDone -and $line -match "^\s*$Key\s*=") {
      $out.Add("$Key = $Value")
      $keyDone = $true
      continue
    }
    $out.Add($line)
  }
  if ($inSec -and -not $keyDone) { $out.Add("$Key = $Value") }
  elseif (-not $secFound) { $out.Add("[$Section]"); $out.Add("$Key = $Value") }
  [System.IO.File]::WriteAllLines($Path, [string[]]$out)
}
function Remove-SplunkIniKey($Path, $Section, $Key) {
  if (-not (Test-Path -LiteralPath $Path)) { return }
  $lines = @(Get-Content -LiteralPath $Path -Encoding UTF8)
  $out = New-Object System.Collections.Generic.List[string]
  $inSec = $false
  foreach ($line in $lines) {
    if ($line -match '^\[.*\]$') { $inSec = ($line -eq "[$Section]"); $out.Add($line); continue }
    if ($inSec -and $line -match "^\s*$Key\s*=") { continue }
    $out.Add($line)
  }
  [System.IO.File]::WriteAllLines($Path, [string[]]$out)
}
""";

    /// <summary>
    /// ConfigFile is the local conf file that deployment writes to, while SourceFile is the file
    /// btool named as the winner. The two can differ, for example when the value still comes from a
    /// default file.
    /// </summary>
    public sealed record DiscoveredSurface(string ConfigFile, bool? SslOn, int? Port, string? ServerCertPath, string? PrivKeyPath, string? SourceFile = null)
    {
        /// <summary>
        /// A whitespace-only path counts as unconfigured; ResolveSurfacePaths adopts a discovered
        /// path only when this is true.
        /// </summary>
        public bool CertPathConfigured => !string.IsNullOrWhiteSpace(ServerCertPath);

        /// <summary>
        /// Whether the certificate path is an explicit operator entry - a file under a
        /// <c>local/</c> config directory - rather than btool reporting a built-in
        /// Splunk factory/demo default.
        /// </summary>
        public bool OperatorSet => SourceFile is not null
            && (SourceFile.Contains("/local/", StringComparison.OrdinalIgnoreCase)
             || SourceFile.Contains("\\local\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null flag means the key was absent or not one of the recognised spellings, not false.
    /// MgmtBlockedByKvStore relies on that distinction.
    /// </summary>
    public sealed record SplunkDiscoveryResult(DiscoveredSurface Web, DiscoveredSurface Hec, bool? RequireClientCert, int? MgmtPort = null, string? ResolvedSplunkHome = null, DiscoveredSurface? Mgmt = null,
                                                bool? KvStoreDisabled = null, bool? KvStoreVerify = null, string? KvStoreCert = null);
    /// <summary>
    /// AdoptedFromInstance is true only when the cert path was taken from discovery rather than
    /// typed or defaulted. KeyPath is null for combined-file surfaces.
    /// </summary>
    public sealed record ResolvedSurfacePaths(string CertPath, string? KeyPath, bool AdoptedFromInstance);
    /// <summary>
    /// Section is the stanza name without brackets, since the conf helpers add them. With
    /// CombinedFile true, ServerCertPath receives the combined file, and PrivKeyPath is neither
    /// copied to nor written to the config.
    /// </summary>
    public sealed record SurfaceDeployPlan(string SurfaceName, string ConfigFile, string Section, string ServerCertPath, string? PrivKeyPath, bool CombinedFile, IReadOnlyList<(string Key, string Value)> ExtraKeys, IReadOnlyList<string>? KeysToRemove = null);
}
