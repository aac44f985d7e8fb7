/*
 * Builds fixed PowerShell scripts that report SQL Server, ADFS and RDS certificate settings as
 * compressed JSON, and parses the captured output of each script into immutable records. Each
 * Build*DiscoveryScript produces the text to run on the host, and the matching Parse*Discovery
 * takes that run's stdout. The parser isolates the JSON object through ExtractJsonObject and reads
 * fields through Str, Int and Bool, which return null instead of throwing on absent or wrongly
 * typed values. Blank or unparsable output yields an empty result record, not an exception. The
 * parsers share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Discovery for the Windows-only roles: SQL Server, ADFS and RDS.
///
/// Every script below is fixed text with no operator input interpolated into it.
///
/// All collectors are deliberately tolerant of missing roles and old OS versions: an absent
/// module yields "not detected", never an exception, because discovery has to report
/// <em>why</em> information is missing rather than fail on it.
/// </summary>
public static class WindowsTargetDiscovery
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // ---------------- SQL Server ---------------------------------------------

    public static string BuildSqlDiscoveryScript()
        => """
        $ErrorActionPreference = 'SilentlyContinue'
        $root = 'HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server'
        $names = (Get-ItemProperty -Path $root -Name InstalledInstances).InstalledInstances
        $out = @()
        foreach ($n in @($names)) {
          # The registry hive is keyed by an internal id (MSSQL16.MSSQLSERVER), not by the instance
          # name, so it has to be looked up rather than constructed.
          $id  = (Get-ItemProperty -Path "$root\Instance Names\SQL" -Name $n).$n
          $key = "$root\$id\MSSQLServer\SuperSocketNetLib"
          $thumb = (Get-ItemProperty -Path $key -Name Certificate).Certificate
          $force = (Get-ItemProperty -Path $key -Name ForceEncryption).ForceEncryption
          $svcName = if ($n -eq 'MSSQLSERVER') { 'MSSQLSERVER' } else { "MSSQL`$$n" }
          $svc = Get-CimInstance Win32_Service -Filter "Name='$svcName'"
          $ver = (Get-ItemProperty -Path "$root\$id\Setup" -Name Version).Version
          $out += [pscustomobject]@{
            instanceName      = $n
            serviceName       = $svcName
            serviceAccount    = $svc.StartName
            serviceState      = $svc.State
            currentThumbprint = $thumb
            forceEncryption   = [bool]$force
            version           = $ver
          }
        }
        ConvertTo-Json -InputObject @{ instances = @($out) } -Compress -Depth 4
        """;

    /// <summary>
    /// One entry per name in the registry's InstalledInstances list, carrying the keys the SQL
    /// script emits. ForceEncryption is the registry value cast to bool in the script, and the
    /// other optional fields are null when the script could not read them.
    /// </summary>
    public sealed record SqlInstanceInfo(
        string InstanceName,
        string? ServiceName,
        string? ServiceAccount,
        string? ServiceState,
        string? CurrentThumbprint,
        bool ForceEncryption,
        string? Version);

    /// <summary>
    /// Instances is empty, never null, when no JSON could be extracted or the instances array is
    /// missing.
    /// </summary>
    public sealed record SqlDiscoveryResult(IReadOnlyList<SqlInstanceInfo> Instances);

    /// <summary>
    /// Reads the JSON printed by the SQL script: the outer object must hold an instances array, and
    /// each usable element becomes one SqlInstanceInfo in array order.
    /// </summary>
    public static SqlDiscoveryResult ParseSqlDiscovery(string output)
    {
        var root = ExtractJsonObject(output);
        // No recoverable JSON object means nothing was discovered, which is reported as an empty
        // list rather than as an error.
        if (root is null) return new SqlDiscoveryResult(Array.Empty<SqlInstanceInfo>());

        var list = new List<SqlInstanceInfo>();
        // A missing key or a non-array value, such as null, is treated like an empty array, so the
        // result still has zero instances.
        if (root.Value.TryGetProperty("instances", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var name = Str(item, "instanceName");
                // Elements without a usable instanceName are dropped, which keeps InstanceName
                // non-empty for every record returned.
                if (string.IsNullOrWhiteSpace(name)) continue;
                list.Add(new SqlInstanceInfo(
                    name,
                    Str(item, "serviceName"),
                    Str(item, "serviceAccount"),
                    Str(item, "serviceState"),
                    Str(item, "currentThumbprint"),
                    Bool(item, "forceEncryption") ?? false,
                    Str(item, "version")));
            }
        }
        return new SqlDiscoveryResult(list);
    }

    // ---------------- ADFS ----------------------------------------------------

    public static string BuildAdfsDiscoveryScript()
        => """
        $ErrorActionPreference = 'SilentlyContinue'
        $adfsMod  = [bool](Get-Module -ListAvailable -Name ADFS)
        $proxyMod = [bool](Get-Module -ListAvailable -Name WebApplicationProxy)
        $name = $null; $port = $null; $role = $null; $svcComm = $null
        if ($adfsMod) {
          Import-Module ADFS
          $p = Get-AdfsProperties
          $name = $p.HostName
          $port = $p.HttpsPort
          $sync = (Get-AdfsSyncProperties).Role
          $role = $sync
          $sc = Get-AdfsCertificate -CertificateType Service-Communications | Select-Object -First 1
          if ($sc) { $svcComm = $sc.Thumbprint }
        }
        $svc = Get-CimInstance Win32_Service -Filter "Name='adfssrv'"
        if (-not $svc) { $svc = Get-CimInstance Win32_Service -Filter "Name='appproxysvc'" }

        # netsh output is localised, so match on the structure (an indented "key : value" pair whose
        # key ends in the words below) rather than on an exact English label.
        $bindings = @()
        $cur = $null
        foreach ($line in (netsh http show sslcert)) {
          if ($line -match '^\s*(IP:port|Hostname:port)\s*:\s*(.+?)\s*$') {
            if ($cur) { $bindings += $cur }
            $cur = [pscustomobject]@{ hostPort = $Matches[2]; thumbprint = $null }
          } elseif ($line -match '^\s*\S.*\s:\s*([0-9a-fA-F]{40})\s*$' -and $cur) {
            $cur.thumbprint = $Matches[1]
          }
        }
        if ($cur) { $bindings += $cur }

        ConvertTo-Json -InputObject @{
          federationServiceName = $name
          httpsPort             = $port
          serviceAccount        = $svc.StartName
          serviceState          = $svc.State
          farmRole              = $role
          serviceCommsThumbprint = $svcComm
          adfsModulePresent     = $adfsMod
          proxyRoleDetected     = $proxyMod
          sslBindings           = @($bindings)
        } -Compress -Depth 4
        """;

    /// <summary>
    /// HostPort is the text after an IP:port or Hostname:port label in netsh output. Thumbprint is
    /// the 40-hex-digit value found on a later line of the same block, or null if none followed.
    /// </summary>
    public sealed record SslBindingInfo(string HostPort, string? Thumbprint);

    public sealed record AdfsDiscoveryResult(
        string? FederationServiceName,
        int? HttpsPort,
        string? ServiceAccount,
        string? ServiceState,
        string? FarmRole,
        string? ServiceCommunicationsThumbprint,
        IReadOnlyList<SslBindingInfo> SslBindings,
        bool AdfsModulePresent,
        bool ProxyRoleDetected);

    /// <summary>
    /// Maps the ADFS script's flat JSON object to one record. Scalar fields become null when absent
    /// or of the wrong JSON type, and the two module flags fall back to false.
    /// </summary>
    public static AdfsDiscoveryResult ParseAdfsDiscovery(string output)
    {
        var root = ExtractJsonObject(output);
        // With no JSON, every optional field is null, the bindings list is empty and both flags
        // read false.
        if (root is null)
            return new AdfsDiscoveryResult(null, null, null, null, null, null,
                Array.Empty<SslBindingInfo>(), false, false);

        var bindings = new List<SslBindingInfo>();
        if (root.Value.TryGetProperty("sslBindings", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in arr.EnumerateArray())
            {
                var hp = Str(b, "hostPort");
                // Bindings without a hostPort are skipped, while a binding that has a host but no
                // thumbprint is kept with a null Thumbprint.
                if (string.IsNullOrWhiteSpace(hp)) continue;
                bindings.Add(new SslBindingInfo(hp, Str(b, "thumbprint")));
            }
        }

        // httpsPort goes through Int, so a port such as 443 survives but a non-integer number
        // gives null. The JSON key serviceCommsThumbprint feeds ServiceCommunicationsThumbprint.
        return new AdfsDiscoveryResult(
            Str(root.Value, "federationServiceName"),
            Int(root.Value, "httpsPort"),
            Str(root.Value, "serviceAccount"),
            Str(root.Value, "serviceState"),
            Str(root.Value, "farmRole"),
            Str(root.Value, "serviceCommsThumbprint"),
            bindings,
            Bool(root.Value, "adfsModulePresent") ?? false,
            Bool(root.Value, "proxyRoleDetected") ?? false);
    }

    // ---------------- RDS ------------------------------------------------------

    public static string BuildRdsDiscoveryScript()
        => """
        $ErrorActionPreference = 'SilentlyContinue'
        $roles = @()
        foreach ($f in @('RDS-RD-Server','RDS-WEB-ACCESS','RDS-GATEWAY','RDS-CONNECTION-BROKER')) {
          $wf = Get-WindowsFeature -Name $f
          if ($wf -and $wf.Installed) { $roles += $f }
        }

        # Local, no second hop: the session host's own RDP-TLS certificate.
        $shThumb = (Get-CimInstance -Namespace 'root/cimv2/TerminalServices' -ClassName Win32_TSGeneralSetting -Filter "TerminalName='RDP-Tcp'").SSLCertificateSHA1Hash
        # Local: the gateway's own record. Declared UInt8Array, so it comes back as bytes.
        $gwRaw = (Get-CimInstance -Namespace 'root/cimv2/TerminalServices' -ClassName Win32_TSGatewayServerSettings).CertHash
        $gwThumb = $null
        if ($gwRaw) { $gwThumb = -join ($gwRaw | ForEach-Object { $_.ToString('x2') }) }

        $broker = $null; $roleInfo = @(); $note = $null
        Import-Module RemoteDesktop
        if (Get-Module RemoteDesktop) {
          # Same double-hop as Get-RDCertificate below (it also calls the broker outbound), and it
          # needs the SAME per-cmdlet -ErrorAction — the script-wide
          # $ErrorActionPreference='SilentlyContinue' above is not enough on its own: measured live,
          # this specific cmdlet's non-terminating error still made the remote PowerShell host report
          # a non-zero process exit code over WinRM, which WinRmHelper treats as the whole command
          # having failed — losing every other field this script collects, not just the broker name.
          $broker = (Get-RDConnectionBrokerHighAvailability -ErrorAction SilentlyContinue).ClientAccessName
          if (-not $broker) { $broker = $env:COMPUTERNAME }
          # Expected to fail over WinRM (double hop). Captured as a note, never as a failure.
          $certs = Get-RDCertificate -ErrorAction SilentlyContinue -ErrorVariable rdErr
          if ($certs) {
            foreach ($c in $certs) {
              $roleInfo += [pscustomobject]@{
                role = [string]$c.Role; level = [string]$c.Level
                subject = $c.Subject; thumbprint = $c.Thumbprint
                expiresOn = if ($c.ExpiresOn) { $c.ExpiresOn.ToString('o') } else { $null }
              }
            }
          } elseif ($rdErr) {
            $note = 'Get-RDCertificate could not reach the deployment from a remote session (expected: it calls the broker outbound, which a WinRM logon cannot delegate). Local role and certificate details below are still accurate.'
          }
        } else {
          $note = 'The RemoteDesktop PowerShell module is not present on this host, so deployment-wide role certificates could not be read.'
        }

        ConvertTo-Json -InputObject @{
          deploymentBroker      = $broker
          localRoles            = @($roles)
          roles                 = @($roleInfo)
          sessionHostThumbprint = $shThumb
          gatewayThumbprint     = $gwThumb
          note                  = $note
        } -Compress -Depth 4
        """;

    /// <summary>
    /// ExpiresOn comes from the round-trip ('o') text the RDS script writes, read with
    /// DateTime.TryParse. Missing or unparsable text gives null.
    /// </summary>
    public sealed record RdsRoleInfo(
        string Role,
        string? Level,
        string? Subject,
        string? Thumbprint,
        DateTime? ExpiresOn);

    /// <summary>
    /// LocalRoles lists the installed feature names the script checked. Note explains why
    /// deployment-wide Roles may be empty, and it is null when Get-RDCertificate returned
    /// certificates or produced no error record.
    /// </summary>
    public sealed record RdsDiscoveryResult(
        string? DeploymentBroker,
        IReadOnlyList<string> LocalRoles,
        IReadOnlyList<RdsRoleInfo> Roles,
        string? SessionHostThumbprint,
        string? GatewayThumbprint,
        string? Note);

    /// <summary>
    /// Parses the RDS script's output. Local roles, deployment role certificates and the two
    /// locally read thumbprints are read independently, so one missing section never blanks the
    /// others.
    /// </summary>
    public static RdsDiscoveryResult ParseRdsDiscovery(string output)
    {
        var root = ExtractJsonObject(output);
        if (root is null)
            return new RdsDiscoveryResult(null, Array.Empty<string>(), Array.Empty<RdsRoleInfo>(),
                null, null, null);

        var local = new List<string>();
        // Keeps only non-blank string entries. JSON null elements come back from GetString as null
        // and are filtered out here, and the null-forgiving operator relies on that filter.
        if (root.Value.TryGetProperty("localRoles", out var larr) && larr.ValueKind == JsonValueKind.Array)
            local.AddRange(larr.EnumerateArray().Select(e => e.GetString()).Where(v => !string.IsNullOrWhiteSpace(v))!);

        var roles = new List<RdsRoleInfo>();
        if (root.Value.TryGetProperty("roles", out var rarr) && rarr.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rarr.EnumerateArray())
            {
                var role = Str(r, "role");
                // A certificate entry must name its role, so entries with a blank role are
                // skipped.
                if (string.IsNullOrWhiteSpace(role)) continue;
                // When expiresOn is null or absent, Str returns null and DateTime.TryParse returns
                // false, so ExpiresOn is null rather than a default date.
                roles.Add(new RdsRoleInfo(
                    role!,
                    Str(r, "level"),
                    Str(r, "subject"),
                    Str(r, "thumbprint"),
                    DateTime.TryParse(Str(r, "expiresOn"), out var exp) ? exp : null));
            }
        }

        return new RdsDiscoveryResult(
            Str(root.Value, "deploymentBroker"),
            local,
            roles,
            Str(root.Value, "sessionHostThumbprint"),
            Str(root.Value, "gatewayThumbprint"),
            Str(root.Value, "note"));
    }

    // ---------------- Shared --------------------------------------------------

    /// <summary>
    /// The runners hand stdout back as captured text and have been observed to prepend noise, so
    /// take the outermost JSON object rather than the whole string — and parse defensively to
    /// null rather than let a bad byte fail an otherwise-good discovery.
    /// </summary>
    internal static JsonElement? ExtractJsonObject(string output)
    {
        // Blank output has no object to find.
        if (string.IsNullOrWhiteSpace(output)) return null;
        // The slice runs from the first '{' to the last '}', so noise before or after the object
        // is cut away. For ab{"x":1}, start is 2, end is 8, and output[2..9] is {"x":1}.
        var start = output.IndexOf('{');
        var end = output.LastIndexOf('}');
        // A missing brace, or a '}' that comes before the first '{', means no object can exist in
        // the text.
        if (start < 0 || end <= start) return null;
        try
        {
            using var doc = JsonDocument.Parse(output[start..(end + 1)]);
            // Clone gives an element that no longer depends on the document, which is needed
            // because the using declaration disposes the document when the method returns.
            return doc.RootElement.Clone();
        }
        // Malformed output degrades to "nothing discovered" rather than failing the whole read,
        // so the caller can still show exactly what ran and what came back.
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns string values unchanged and numbers as their raw JSON text, so 0 becomes "0".
    /// Booleans, nulls, objects, arrays and missing properties all give null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        // Guards against a non-object element, such as an array entry that is a bare string, on
        // which TryGetProperty would throw.
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Numbers are used for some "not detected" sentinels (an empty Win32 uint32 reads back as
        // 0 rather than as no value), so coerce them to text instead of dropping them.
        if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        return e.TryGetProperty(name, out var n) && n.ValueKind == JsonValueKind.Number ? n.ToString() : null;
    }

    /// <summary>
    /// Only a JSON number that fits in an Int32 is returned. 443 gives 443, while 443.5, a number
    /// past int.MaxValue, or the string "443" all give null.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// Only the JSON literals true and false count. A string such as "true" or a number such as 1
    /// gives null, which the parsers turn into false with ??.
    /// </summary>
    private static bool? Bool(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}
