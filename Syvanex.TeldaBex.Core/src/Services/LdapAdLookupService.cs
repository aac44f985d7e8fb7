/*
 * Resolves computer and user accounts in Active Directory over LDAP, turns their binary security
 * identifiers into text, lists organizational units and computers, and creates, enables, disables
 * and deletes computer accounts. Every public operation gets a fresh, unbound connection from
 * BuildConnection, which decrypts the stored bind password with the shared data protector. The
 * operation then binds and sends one or more requests, mostly on a worker thread via Task.Run.
 * Search bases are chosen in one order throughout: an explicit argument, then the domain's
 * configured base, then one derived from the LDAP host name. Filter values go through EscapeLdap
 * and DN values through EscapeDnValue before being concatenated. The guarded methods rethrow
 * cancellation and log other failures, returning null, an empty list, false or an error result,
 * while TestConnectionAsync turns failures into operator-facing messages.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Ad;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Real LDAP-backed AD lookup. Connects to a domain controller once per call (no caching here),
/// binds with the configured bind account, and returns the result of
/// an <c>objectClass=user</c> (or <c>objectClass=computer</c> for FQDN lookups) search.
///
/// <para>Bind password is stored protected (<see cref="AdDomain.BindPasswordProtected"/>); we
/// take that as opaque and decrypt via <see cref="IDataProtectionProvider"/> with the
/// <c>"Syvanex.TeldaBex.AdDomain.BindPassword.v1"</c> purpose at use time. If no bind account is
/// set, the connection uses anonymous bind.</para>
///
/// <para>Lookups and searches catch LDAP failures and report them as an error result or an empty
/// list rather than throwing.</para>
/// </summary>
public sealed class LdapAdLookupService : IAdLookupService
{
    /// <summary>Data-protection purpose string for the AD bind password.</summary>
    internal const string DpPurpose = "Syvanex.TeldaBex.AdDomain.BindPassword.v1";

    /// <summary>
    /// One protector, created with DpPurpose, serves both ProtectPassword and DecryptPassword, so a
    /// stored password only round-trips through a protector with this same purpose.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ILogger<LdapAdLookupService> _logger;

    //  LDAP error codes used when describing connection failures.
    private const int LdapServerDown   = 0x51;   // 81: ldap_server_down — the server was not reached at all
    private const int LdapConnectError = 0x5b;   // 91: ldap_connect_error — the TCP connection itself failed
    private const int AccountDisable   = 2;      // userAccountControl ADS_UF_ACCOUNTDISABLE

    /// <summary>Production constructor: resolves the protector from the supplied provider.</summary>
    public LdapAdLookupService(
        IDataProtectionProvider dpProvider,
        ILogger<LdapAdLookupService> logger)
    {
        _protector = dpProvider.CreateProtector(DpPurpose);
        _logger = logger;
    }

    // ------------------------------------------------------------------
    //  IAdLookupService
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<AdPrincipalLookup> LookupComputerAsync(
        AdDomain domain, string fqdn, string? searchBaseDn = null, CancellationToken ct = default)
    {
        // Blank input short-circuits to NotFound without opening a connection.
        if (string.IsNullOrWhiteSpace(fqdn))
            return AdLookupResult.NotFound;

        // Normalise: strip trailing root-zone dot (e.g. "HOST.corp.example.com." → "HOST.corp.example.com")
        fqdn = fqdn.TrimEnd('.');

        // Match either on dNSHostName or on cn, which for a computer object is its short name —
        // the first DNS label (e.g. "HOST" from "HOST.corp.example.com").
        var shortName = fqdn.Split('.')[0];
        // For "HOST.corp.example.com" this builds
        // (&(objectClass=computer)(|(dNSHostName=HOST.corp.example.com)(cn=HOST))); a dotless name
        // supplies the same value to both terms. QueryAsync reads only the first entry returned.
        var filter = $"(&(objectClass=computer)(|(dNSHostName={EscapeLdap(fqdn)})(cn={EscapeLdap(shortName)})))";

        return await QueryAsync(domain, filter, searchBaseDn, ct);
    }

    /// <inheritdoc />
    public async Task<AdPrincipalLookup> LookupUserAsync(
        AdDomain domain, string identity, string? searchBaseDn = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(identity))
            return AdLookupResult.NotFound;

        var hasAt = identity.Contains('@');
        var filter = hasAt
            ? $"(&(objectClass=user)(userPrincipalName={EscapeLdap(identity)}))"
            : $"(&(objectClass=user)(sAMAccountName={EscapeLdap(identity)}))";

        // QueryAsync sorts the outcome into Found, Disabled, NotFound or Error.
        return await QueryAsync(domain, filter, searchBaseDn, ct);
    }

    /// <inheritdoc />
    public async Task<AdDirectoryObject?> LookupBySidAsync(
        AdDomain domain, string sid, string? searchBaseDn = null, CancellationToken ct = default)
    {
        // A blank SID returns null before any connection is made.
        if (string.IsNullOrWhiteSpace(sid))
            return null;

        // objectSid is a binary SID; the filter uses the \XX hex-pair encoding.
        var filter = "(objectSid=" + AdSidFilter.Build(sid) + ")";
        var baseDn = !string.IsNullOrWhiteSpace(searchBaseDn) ? searchBaseDn
                   : !string.IsNullOrWhiteSpace(domain.BaseDn) ? domain.BaseDn
                   : DeriveBaseDn(domain.LdapHost);

        // The connection is created outside Task.Run, but the using disposes it only after the
        // awaited search finishes. This method has no catch, so bind, search or
        // password-decryption failures reach the caller instead of becoming null.
        using var connection = BuildConnection(domain);

        return await Task.Run(() =>
        {
            // Cancellation is checked once, before binding; after that, the bind and search run
            // until they complete or time out.
            ct.ThrowIfCancellationRequested();
            connection.Bind();

            var request = new System.DirectoryServices.Protocols.SearchRequest(
                baseDn, filter,
                System.DirectoryServices.Protocols.SearchScope.Subtree,
                ["objectClass", "userPrincipalName", "sAMAccountName", "userAccountControl", "dNSHostName", "mail"]);
            // TimeLimit asks the server to stop after TimeoutSeconds, while connection.Timeout,
            // set in BuildConnection, bounds how long the client waits.
            request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);

            var response = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
            if (response.Entries.Count == 0)
                return null;

            // Only the first entry is read.
            var entry = response.Entries[0];
            var objectClasses = entry.Attributes["objectClass"]?.GetValues(typeof(string)).OfType<string>().ToArray() ?? [];
            // computer is tested before user because computer objects also carry user in
            // objectClass (the create path below writes both), so reversing the order would report
            // every computer as a User.
            var kind = objectClasses.Contains("computer", StringComparer.OrdinalIgnoreCase) ? AdDirectoryObjectClass.Computer
                     : objectClasses.Contains("user", StringComparer.OrdinalIgnoreCase) ? AdDirectoryObjectClass.User
                     : AdDirectoryObjectClass.Other;

            // A missing or unparsable userAccountControl leaves uac at 0, which reads as enabled.
            int.TryParse(entry.Attributes["userAccountControl"]?[0]?.ToString(), out var uac);
            var enabled = (uac & AccountDisable) == 0;

            // Sid echoes the caller's input string rather than a value reread from the entry.
            return new AdDirectoryObject(
                Sid: sid,
                Class: kind,
                UserPrincipalName: entry.Attributes["userPrincipalName"]?[0]?.ToString(),
                SamAccountName: entry.Attributes["sAMAccountName"]?[0]?.ToString(),
                Enabled: enabled,
                DnsHostName: entry.Attributes["dNSHostName"]?[0]?.ToString(),
                Mail: entry.Attributes["mail"]?[0]?.ToString());
        }, ct);
    }

    /// <inheritdoc />
    public async Task<string?> GetDomainSidAsync(AdDomain domain, CancellationToken ct = default)
    {
        // This method always searches the domain base itself, configured or host-derived; the
        // caller cannot supply a base.
        var baseDn = !string.IsNullOrWhiteSpace(domain.BaseDn) ? domain.BaseDn : DeriveBaseDn(domain.LdapHost);
        try
        {
            using var connection = BuildConnection(domain);
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                connection.Bind();
                // A Base-scope search on the domain's root object with a match-all filter returns
                // that single entry, and its objectSid is the domain SID.
                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    baseDn, "(objectClass=*)",
                    System.DirectoryServices.Protocols.SearchScope.Base, ["objectSid"]);
                request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);
                var response = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
                // ReadObjectSid yields null when the attribute is absent or malformed, so null
                // covers both a missing object and an unreadable SID.
                return response.Entries.Count == 0 ? null : ReadObjectSid(response.Entries[0]);
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (System.DirectoryServices.Protocols.LdapException ex)
        {
            _logger.LogWarning(ex, "Could not resolve the domain SID for '{Domain}' (baseDn: {BaseDn}). ErrorCode={Code}",
                domain.Name, baseDn, ex.ErrorCode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error resolving the domain SID for '{Domain}' (baseDn: {BaseDn})", domain.Name, baseDn);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AdOrganizationalUnit>> ListOrganizationalUnitsAsync(
        AdDomain domain, string? parentDn = null, CancellationToken ct = default)
    {
        // parentDn selects which level to list; null or blank lists the top level under the domain
        // base.
        var baseDn = !string.IsNullOrWhiteSpace(parentDn)
            ? parentDn
            : !string.IsNullOrWhiteSpace(domain.BaseDn)
                ? domain.BaseDn
                : DeriveBaseDn(domain.LdapHost);

        try
        {
            using var connection = BuildConnection(domain);

            var response = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                connection.Bind();
                // OneLevel returns only direct child OUs, so walking deeper means calling again
                // with a returned DistinguishedName as parentDn.
                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    baseDn,
                    "(objectClass=organizationalUnit)",
                    System.DirectoryServices.Protocols.SearchScope.OneLevel,
                    ["ou", "distinguishedName"]);
                request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);
                return (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
            }, ct);

            var units = new List<AdOrganizationalUnit>();
            foreach (System.DirectoryServices.Protocols.SearchResultEntry entry in response.Entries)
            {
                // An OU without an ou value is named by its DN.
                var name = Attr(entry, "ou") ?? entry.DistinguishedName;
                units.Add(new AdOrganizationalUnit(name, entry.DistinguishedName));
            }
            // Results are sorted case-insensitively by name; the server's order is not kept.
            return units
                .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (OperationCanceledException) { throw; }
        catch (System.DirectoryServices.Protocols.LdapException ex)
        {
            _logger.LogWarning(ex, "AD OU listing failed for domain {Domain} (parentDn: {ParentDn}). ErrorCode={Code}",
                domain.Name, parentDn, ex.ErrorCode);
            // A failure looks the same to the caller as a level with no OUs: an empty list.
            return [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AD OU listing error for domain {Domain} (parentDn: {ParentDn})", domain.Name, parentDn);
            return [];
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AdComputer>> SearchComputersAsync(
        AdDomain domain,
        string? searchBaseDn = null,
        string? nameFilter   = null,
        int maxResults       = 200,
        CancellationToken ct = default)
    {
        // The limit is clamped to 1..200: 0 or -5 become 200, 500 becomes 200, and 50 stays 50.
        var cappedMax = Math.Min(maxResults <= 0 ? 200 : maxResults, 200);
        var hasFilter = !string.IsNullOrWhiteSpace(nameFilter);
        // With a name filter, searchBaseDn is ignored and the whole domain subtree is searched.
        // Without one, the call browses only the direct children of searchBaseDn, or of the domain
        // base when none is given.
        var baseDn = hasFilter || string.IsNullOrWhiteSpace(searchBaseDn)
            ? (!string.IsNullOrWhiteSpace(domain.BaseDn) ? domain.BaseDn : DeriveBaseDn(domain.LdapHost))
            : searchBaseDn;
        var scope  = hasFilter
            ? System.DirectoryServices.Protocols.SearchScope.Subtree
            : System.DirectoryServices.Protocols.SearchScope.OneLevel;
        // This is a substring match on name: "web" becomes (name=*web*). EscapeLdap turns any *
        // the operator typed into \2a, so only the two wildcards added here act as wildcards.
        var filter = hasFilter
            ? $"(&(objectClass=computer)(name=*{EscapeLdap(nameFilter!)}*))"
            : "(objectClass=computer)";

        try
        {
            using var connection = BuildConnection(domain);

            var response = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                connection.Bind();
                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    baseDn, filter, scope, ["name", "dNSHostName", "distinguishedName", "operatingSystem", "userAccountControl"]);
                request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);
                // SizeLimit passes the cap to the server, so no more than cappedMax entries are
                // requested.
                request.SizeLimit = cappedMax;
                try
                {
                    return (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
                }
                catch (System.DirectoryServices.Protocols.DirectoryOperationException ex)
                    when (ex.Response is System.DirectoryServices.Protocols.SearchResponse partial
                          && partial.ResultCode == System.DirectoryServices.Protocols.ResultCode.SizeLimitExceeded)
                {
                    // More entries matched than the cap: keep the entries the server did return.
                    return partial;
                }
            }, ct);

            var computers = new List<AdComputer>();
            foreach (System.DirectoryServices.Protocols.SearchResultEntry entry in response.Entries)
            {
                // Enabled stays true when userAccountControl is absent or not an integer.
                var enabled = true;
                var uacAttr = entry.Attributes["userAccountControl"];
                if (uacAttr is not null && uacAttr.Count > 0
                    && int.TryParse(uacAttr[0]?.ToString(), out var uac))
                {
                    // For example, 4098 has bit 0x2 set and so is disabled, while 4096 is enabled.
                    enabled = (uac & 0x0002) == 0; // ADS_UF_ACCOUNTDISABLE
                }

                computers.Add(new AdComputer(
                    Name:             Attr(entry, "name") ?? entry.DistinguishedName,
                    DnsHostName:      Attr(entry, "dNSHostName"),
                    DistinguishedName: entry.DistinguishedName,
                    OperatingSystem:  Attr(entry, "operatingSystem"),
                    Enabled:          enabled));
            }
            return computers
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (OperationCanceledException) { throw; }
        catch (System.DirectoryServices.Protocols.LdapException ex)
        {
            _logger.LogWarning(ex, "AD computer search failed for domain {Domain} (filter: {Filter}). ErrorCode={Code}",
                domain.Name, filter, ex.ErrorCode);
            return [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AD computer search error for domain {Domain} (filter: {Filter})", domain.Name, filter);
            return [];
        }
    }

    /// <summary>
    /// Returns the first value's string form, or null when the attribute is missing or has no
    /// values; any further values are ignored.
    /// </summary>
    private static string? Attr(System.DirectoryServices.Protocols.SearchResultEntry entry, string name)
    {
        var attr = entry.Attributes[name];
        if (attr is null || attr.Count == 0) return null;
        return attr[0]?.ToString();
    }

    /// <summary>
    /// Reads the first objectSid value as raw bytes and formats it. An absent attribute, a
    /// malformed layout or any exception while reading gives null rather than throwing.
    /// </summary>
    private static string? ReadObjectSid(System.DirectoryServices.Protocols.SearchResultEntry entry)
    {
        var attr = entry.Attributes["objectSid"];
        if (attr is null || attr.Count == 0) return null;
        try
        {
            var values = attr.GetValues(typeof(byte[])) as byte[][];
            if (values is null || values.Length == 0) return null;
            return TryFormatSid(values[0], out var sid) ? sid : null;
        }
        catch { return null; }
    }

    /// <summary>Converts the binary SID AD returns for objectSid into the standard "S-1-5-21-&lt;a&gt;-&lt;b&gt;-&lt;c&gt;" string.</summary>
    internal static bool TryFormatSid(byte[]? sid, out string? formatted)
    {
        formatted = null;
        // Layout: byte 0 is the revision, byte 1 the sub-authority count, bytes 2 to 7 the 48-bit
        // authority, then four bytes per sub-authority. A valid SID is therefore exactly 8 + 4 ×
        // count bytes long, and any other length is rejected.
        if (sid is null || sid.Length < 8) return false;
        var revision = sid[0];
        var subAuthorityCount = sid[1];
        if (sid.Length != 8 + 4 * subAuthorityCount) return false;

        ulong identifierAuthority = 0;
        // The authority is big-endian: bytes 0,0,0,0,0,5 accumulate to 5.
        for (var i = 2; i < 8; i++) identifierAuthority = (identifierAuthority << 8) | sid[i];

        var sb = new StringBuilder("S-").Append(revision).Append('-');
        // Authorities that fit in 32 bits print in decimal; larger ones print as 0x followed by 12
        // hex digits. The invariant culture keeps the digits plain whatever the process culture.
        sb.Append(identifierAuthority <= uint.MaxValue
            ? identifierAuthority.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "0x" + identifierAuthority.ToString("x12", System.Globalization.CultureInfo.InvariantCulture));

        for (var s = 0; s < subAuthorityCount; s++)
        {
            // Sub-authorities are little-endian, unlike the authority. For example, bytes
            // 1,2,0,0,0,0,0,5,32,0,0,0,32,2,0,0 are 16 = 8 + 4×2 long and format as S-1-5-32-544,
            // because 32,2,0,0 gives 32 + 2×256.
            var offset = 8 + s * 4;
            uint sub = (uint)sid[offset]
                     | ((uint)sid[offset + 1] << 8)
                     | ((uint)sid[offset + 2] << 16)
                     | ((uint)sid[offset + 3] << 24);
            sb.Append('-').Append(sub.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        formatted = sb.ToString();
        return true;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Connection probe: a bind with the configured settings.
    /// Uses <see cref="LdapAdLookupService.BuildConnection"/>, so bind credentials,
    /// the <c>UseSsl</c> setting from <see cref="AdDomain"/> and the protected bind password
    /// are exercised end-to-end.
    /// </remarks>
    public async Task<(bool Ok, string? Message)> TestConnectionAsync(
        AdDomain domain, CancellationToken ct = default)
    {
        // Bind runs synchronously on the calling thread and ct is not consulted. A failure inside
        // BuildConnection, such as an undecryptable password, falls to the final catch, and its
        // message is returned as is.
        try
        {
            using var connection = BuildConnection(domain);
            connection.Bind();
            // No additional query needed — if bind succeeds the connection is valid.
            return (true, "Connection successful.");
        }
        catch (System.DirectoryServices.Protocols.LdapException ex)
        {
            _logger.LogWarning(ex, "AD connection test failed for domain {Domain}", domain.Name);
            // The certificate hint replaces the generic reading only when LDAPS is on,
            // verification is not already skipped, the error is server-down (81), and the
            // anonymous probe reaches the server with verification off. Otherwise
            // DescribeLdapFailure supplies the suffix.
            var tlsHint = domain.UseSsl && !domain.SkipTlsVerification
                       && ex.ErrorCode == LdapServerDown
                       && ProbeReachesServerSkippingTlsVerification(domain)
                ? " The server accepted the connection when certificate checks were skipped, so the problem is its certificate: this server must trust the certificate's issuer, and the LDAP host name must match a name on the certificate (use the DC's FQDN, not an IP address or a short name)."
                : DescribeLdapFailure(ex.ErrorCode, domain.UseSsl);
            // Suffixes from DescribeLdapFailure start with a space, so they attach directly after
            // the library message; an unknown code adds nothing.
            return (false, $"LDAP error {ex.ErrorCode}: {ex.Message}{tlsHint}");
        }
        catch (System.DirectoryServices.Protocols.DirectoryOperationException ex)
        {
            _logger.LogWarning(ex, "AD connection test failed for domain {Domain}", domain.Name);
            // A DirectoryOperationException means the server answered. Its result code and server
            // text are reported, and DescribeBindRefusal appends a likely cause parsed from that
            // text.
            var code = ex.Response?.ResultCode;
            var serverMessage = ex.Response?.ErrorMessage;
            var detail = string.IsNullOrWhiteSpace(serverMessage) ? "" : $" Server said: {serverMessage.Trim()}";
            return (false, $"The domain controller refused the bind ({code}): {ex.Message}.{detail}{DescribeBindRefusal(serverMessage, domain)}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AD connection test failed for domain {Domain}", domain.Name);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Whether the server answered a bind when certificate checks were skipped. Used only to sharpen
    /// the error message: an LDAPS server reached but without a valid-looking cert is a certificate
    /// problem, not a reachability problem, and the fix is different.
    /// </summary>
    private bool ProbeReachesServerSkippingTlsVerification(AdDomain domain)
    {
        try
        {
            // The probe binds anonymously: no bind account, password or process credentials are
            // sent to a server whose certificate has not been checked.
            var identifier = new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(
                domain.LdapHost, domain.LdapPort, fullyQualifiedDnsHostName: true, connectionless: false);
            // Settings mirror the protocol version, referral and timeout choices of
            // BuildConnection, with SSL forced on and every server certificate accepted.
            using var connection = new System.DirectoryServices.Protocols.LdapConnection(identifier);
            connection.AuthType = System.DirectoryServices.Protocols.AuthType.Anonymous;
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = System.DirectoryServices.Protocols.ReferralChasingOptions.None;
            connection.Timeout = TimeSpan.FromSeconds(domain.TimeoutSeconds);
            connection.SessionOptions.SecureSocketLayer = true;
            connection.SessionOptions.VerifyServerCertificate = (_, _) => true;
            connection.Bind();
            return true;
        }
        catch (System.DirectoryServices.Protocols.LdapException ex)
        {
            // Still server-down or a connect error with certificate checks skipped: the server
            // was not reached at all.
            return ex.ErrorCode != LdapServerDown && ex.ErrorCode != LdapConnectError;
        }
        catch (System.DirectoryServices.Protocols.DirectoryOperationException)
        {
            // A real answer from the server (a bind refusal): it was reachable.
            return true;
        }
        catch
        {
            // Any other failure counts as not reached, so no certificate hint is shown.
            return false;
        }
    }

    /// <summary>
    /// Human-readable reading of an LDAP result code seen while probing a domain controller.
    /// Exposed internally so the operator-facing wording can be tested without an LDAP server.
    /// </summary>
    internal static string DescribeLdapFailure(int code, bool useSsl) => code switch
    {
        // The operation could not even contact the server — the most common first-run failure.
        LdapServerDown or LdapConnectError
            => useSsl
                ? " Could not connect over LDAPS. Check the host name and port (636 for LDAPS, 3269 for the global catalog), that the domain controller has a server certificate, and that this server can reach the port."
                : " Could not connect. Check the host name, the port (389 by default) and that this server can reach it.",
        0x31 // invalidCredentials
            => " The bind account or password was rejected. Use the account's UPN (svc-teldabex@corp.example.com) or its full DN, and re-enter the password.",
        0x32 // insufficientAccessRights
            => " The bind account is not allowed to read the directory.",
        0x08 // strongAuthRequired
            => " The domain controller requires a signed or encrypted connection. Tick Use LDAPS.",
        _ => "",
    };

    /// <summary>
    /// AD puts a finer reason for an invalid-credentials refusal inside the message text, as
    /// "data &lt;code&gt;": 52e is the generic "bad password or unknown account", while the rest
    /// identify account states that are worth naming rather than leaving the operator to guess.
    /// </summary>
    internal static string DescribeBindRefusal(string? serverMessage, AdDomain domain)
    {
        // Captures the three- or four-hex-digit code after "data " and lowercases it, so "data
        // 52E" and "data 52e" select the same case. When nothing matches, the captured value
        // matches no case and reason stays null.
        var aux = serverMessage is null ? null : Regex.Match(serverMessage, @"data ([0-9a-fA-F]{3,4})\b").Groups[1].Value.ToLowerInvariant();
        var reason = aux switch
        {
            "52e" => "the password is wrong, or the account name is not recognised",
            "525" => "the account does not exist",
            "530" => "the account may not sign in at this time of day",
            "531" => "the account may not sign in from this computer",
            "532" => "the account's password has expired",
            "533" => "the account is disabled",
            "701" => "the account has expired",
            "773" => "the account must change its password before it can sign in",
            "775" => "the account is locked out",
            _ => null,
        };
        // For example, a message containing "data 775" returns " Likely cause: the account is
        // locked out.".
        if (reason is not null)
            return $" Likely cause: {reason}.";

        // No detail was returned. A bind account without a stored password is named explicitly.
        return !string.IsNullOrWhiteSpace(domain.BindDn) && string.IsNullOrWhiteSpace(domain.BindPasswordProtected)
            ? " No password is stored for this bind account. Edit the domain and enter it."
            : " Check the bind account's name and password, and whether the account is locked out or disabled.";
    }

    /// <inheritdoc />
    public async Task<AdComputerProvisionResult> CreateComputerObjectAsync(
        AdDomain domain,
        string ouDn,
        string samAccountName,
        string? description = null,
        string? addToGroupDn = null,
        string? userPrincipalName = null,
        CancellationToken ct = default)
    {
        // Both checks throw ArgumentException for null or whitespace; because the method is async,
        // the exception surfaces through the returned task.
        ArgumentException.ThrowIfNullOrWhiteSpace(ouDn);
        ArgumentException.ThrowIfNullOrWhiteSpace(samAccountName);

        // Any trailing $ is trimmed and exactly one is re-added: "HOST$" and "HOST" both give
        // CN=HOST,<ouDn> and sAMAccountName HOST$.
        var sam = samAccountName.TrimEnd('$');
        // Only the CN value is escaped; ouDn is appended exactly as given.
        var dn  = "CN=" + EscapeDnValue(sam) + "," + ouDn;
        var samField = sam + "$";

        // The create writes only objectClass, sAMAccountName, userAccountControl and description.
        // userPrincipalName is deliberately NOT written inline: if the bind account may not write
        // it, the whole create would fail. It is set in a second modify below instead, so a
        // refusal there leaves the already-created disabled object intact.
        var attrs = new List<System.DirectoryServices.Protocols.DirectoryAttribute>
        {
            new("objectClass",    "top", "person", "organizationalPerson", "user", "computer"),
            new("sAMAccountName", samField),
            new("userAccountControl", "4098"),   // 4096 workstation trust + ADS_UF_ACCOUNTDISABLE (0x2)
        };
        // An empty or whitespace description is left out rather than written as an empty value.
        if (!string.IsNullOrWhiteSpace(description))
            attrs.Add(new("description", description!));

        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The connection is built and bound inside the worker. A bind failure, a
            // password-decryption failure, or any add error other than EntryAlreadyExists
            // propagates to the caller.
            using var connection = BuildConnection(domain);
            connection.Bind();

            try
            {
                var addReq = new System.DirectoryServices.Protocols.AddRequest(dn, [..attrs]);
                _ = connection.SendRequest(addReq);
                _logger.LogInformation(
                    "AD computer object '{Dn}' created (disabled) in domain {Domain}.", dn, domain.Name);
            }
            catch (System.DirectoryServices.Protocols.DirectoryOperationException ex)
                when (ex.Response?.ResultCode == System.DirectoryServices.Protocols.ResultCode.EntryAlreadyExists)
            {
                // Idempotent: preserve the existing disabled object for reuse.
                _logger.LogInformation(
                    "AD computer object '{Dn}' already exists in domain {Domain}; reusing.", dn, domain.Name);
            }

            // Best-effort post-steps, each isolated so a refusal of one keeps the object created
            // above intact instead of failing the whole call.
            string? upnSet = null;
            if (!string.IsNullOrWhiteSpace(userPrincipalName))
            {
                try
                {
                    // Replace overwrites any UPN already on the object, including one on a reused
                    // existing object.
                    connection.SendRequest(new System.DirectoryServices.Protocols.ModifyRequest(
                        dn,
                        System.DirectoryServices.Protocols.DirectoryAttributeOperation.Replace,
                        "userPrincipalName",
                        [userPrincipalName!]));
                    upnSet = userPrincipalName;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "AD computer object '{Dn}' created but its userPrincipalName could not be set " +
                        "(it is not valid on a computer account) — use the FQDN as the client-auth " +
                        "identity instead.", dn);
                }
            }

            string? groupAddError = null;
            if (!string.IsNullOrWhiteSpace(addToGroupDn))
            {
                try
                {
                    // Add on member appends dn to the group's existing members without touching
                    // the others.
                    connection.SendRequest(new System.DirectoryServices.Protocols.ModifyRequest(
                        addToGroupDn!,
                        System.DirectoryServices.Protocols.DirectoryAttributeOperation.Add,
                        "member",
                        [dn]));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "AD computer object '{Dn}' created but could not be added to group '{GroupDn}' " +
                        "(the bind account lacks write rights on the group, or the member is already " +
                        "there) — the group is granted in one of the next steps.", dn, addToGroupDn);
                    groupAddError = ex.Message;
                }
            }

            // The SID is read back from the object, which AD assigned on create. A directory that
            // keeps no objectSid gives an empty SID, and the certificate then carries no SID extension.
            var sidResp = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(
                new System.DirectoryServices.Protocols.SearchRequest(
                    dn, "(objectClass=computer)", System.DirectoryServices.Protocols.SearchScope.Base, "objectSid"));
            var sid = sidResp.Entries.Count > 0 ? ReadObjectSid(sidResp.Entries[0]) : null;

            // The DN is returned whether the object was created now or already existed, and
            // whether or not the post-steps succeeded.
            return new AdComputerProvisionResult(sid ?? "", dn, samField, upnSet, groupAddError);
        }, ct);
    }

    /// <inheritdoc />
    public async Task<bool> SetComputerObjectEnabledAsync(AdDomain domain, string objectDn, bool enabled, CancellationToken ct = default)
    {
        // This check sits before the try, so a blank DN faults the returned task instead of
        // becoming false.
        ArgumentException.ThrowIfNullOrWhiteSpace(objectDn);
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                using var connection = BuildConnection(domain);
                connection.Bind();

                // A Base-scope search reads only this object's userAccountControl, restricted to
                // computer objects.
                var search = new System.DirectoryServices.Protocols.SearchRequest(objectDn, "(objectClass=computer)",
                    System.DirectoryServices.Protocols.SearchScope.Base, "userAccountControl");
                search.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);
                var response = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(search);
                // No entry counts as done: the call logs a warning and still returns true.
                if (response.Entries.Count == 0)
                {
                    _logger.LogWarning("Computer object '{Dn}' no longer exists; cannot set enabled={Enabled}.", objectDn, enabled);
                    return true;
                }

                var uacValue = response.Entries[0].Attributes["userAccountControl"]?[0]?.ToString();
                if (!int.TryParse(uacValue, out var currentUac))
                    throw new InvalidOperationException($"Computer object '{objectDn}' has an unreadable userAccountControl ('{uacValue}').");
                // Only the disable bit changes, and all other flags are kept: enabling 4098 gives
                // 4096, and disabling 4096 gives 4098.
                var newUac = enabled ? currentUac & ~AccountDisable : currentUac | AccountDisable;
                // When the object is already in the requested state, nothing is written and the
                // call succeeds.
                if (newUac == currentUac)
                    return true;

                var modify = new System.DirectoryServices.Protocols.ModifyRequest(objectDn,
                    System.DirectoryServices.Protocols.DirectoryAttributeOperation.Replace,
                    "userAccountControl", newUac.ToString());
                // The write uses the same bound connection as the read, completing a
                // read-modify-write of the whole userAccountControl value.
                connection.SendRequest(modify);
                _logger.LogInformation("Computer object '{Dn}' {Action} (userAccountControl {Old} -> {New}).",
                    objectDn, enabled ? "enabled" : "disabled", currentUac, newUac);
                return true;
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not set enabled={Enabled} on computer object '{Dn}'.", enabled, objectDn);
            // Any failure, including an unreadable userAccountControl, becomes false after
            // logging; cancellation is rethrown above.
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<string?> FindComputerSidAsync(AdDomain domain, string samAccountName, string? searchBaseDn = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(samAccountName)) return null;
        // Normalises to exactly one trailing $: "HOST", "HOST$" and "HOST$$" all search for HOST$.
        var sam    = samAccountName.TrimEnd('$') + "$";
        var filter = "(&(objectClass=computer)(sAMAccountName=" + EscapeLdap(sam) + "))";
        var baseDn = !string.IsNullOrWhiteSpace(searchBaseDn) ? searchBaseDn
                  : (!string.IsNullOrWhiteSpace(domain.BaseDn) ? domain.BaseDn : DeriveBaseDn(domain.LdapHost));
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                using var connection = BuildConnection(domain);
                connection.Bind();
                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    baseDn, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, "objectSid");
                request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);
                var response = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
                // null means no match or an unreadable SID; failures also end in null through the
                // catch below.
                return response.Entries.Count == 0 ? null : ReadObjectSid(response.Entries[0]);
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FindComputerSid failed for '{Sam}' in domain {Domain}.", sam, domain.Name);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<AdUpnMatch?> FindByUpnAsync(AdDomain domain, string userPrincipalName, string? searchBaseDn = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(userPrincipalName)) return null;
        // The filter has no objectClass term, so a user or a computer with this UPN can match; the
        // first entry returned is used.
        var filter = "(userPrincipalName=" + EscapeLdap(userPrincipalName) + ")";
        var baseDn = !string.IsNullOrWhiteSpace(searchBaseDn) ? searchBaseDn
                  : (!string.IsNullOrWhiteSpace(domain.BaseDn) ? domain.BaseDn : DeriveBaseDn(domain.LdapHost));
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                using var connection = BuildConnection(domain);
                connection.Bind();
                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    baseDn, filter, System.DirectoryServices.Protocols.SearchScope.Subtree,
                    "objectSid", "userPrincipalName", "distinguishedName");
                request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);
                var response = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
                if (response.Entries.Count == 0) return null;
                var entry = response.Entries[0];
                var sid   = ReadObjectSid(entry);
                // An entry without a readable SID gives null rather than a partial match.
                if (sid is null) return null;
                return new AdUpnMatch(sid, Attr(entry, "userPrincipalName"), entry.DistinguishedName);
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FindByUpn failed for '{Upn}' in domain {Domain}.", userPrincipalName, domain.Name);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> DeleteComputerObjectAsync(AdDomain domain, string objectDn, CancellationToken ct = default)
    {
        // A blank DN gives false without connecting.
        if (string.IsNullOrWhiteSpace(objectDn)) return false;
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                using var connection = BuildConnection(domain);
                connection.Bind();
                try
                {
                    // A DeleteRequest removes a single entry. If the server refuses it, for
                    // example because the entry has children, the exception escapes the inner
                    // filter and the outer catch returns false.
                    var request = new System.DirectoryServices.Protocols.DeleteRequest(objectDn);
                    connection.SendRequest(request);
                    _logger.LogInformation("AD computer object '{Dn}' deleted in domain {Domain}.", objectDn, domain.Name);
                    return true;
                }
                catch (System.DirectoryServices.Protocols.DirectoryOperationException ex)
                    when (ex.Response?.ResultCode == System.DirectoryServices.Protocols.ResultCode.NoSuchObject)
                {
                    _logger.LogInformation("AD computer object '{Dn}' already gone in domain {Domain}; nothing to delete.", objectDn, domain.Name);
                    // NoSuchObject counts as success, so repeating a delete for the same DN keeps
                    // returning true.
                    return true;
                }
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeleteComputerObject failed for '{Dn}' in domain {Domain}.", objectDn, domain.Name);
            return false;
        }
    }

    /// <summary>
    /// Escape a string for use as a value inside an LDAP DN (RFC 4514): the special
    /// characters , + " \ &lt; &gt; ; = , a leading # or space and a trailing space are
    /// backslash-escaped so the value is safe to concatenate into a distinguishedName.
    /// </summary>
    internal static string EscapeDnValue(string value)
    {
        // Capacity starts at the input length; each escape adds one backslash.
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // For example, "web,01" becomes "web\,01" and "a=b" becomes "a\=b".
            var special = c is '"' or '+' or ',' or ';' or '<' or '=' or '>' or '\\';
            // # is escaped only in the first position: "#1" becomes "\#1", while "a#1" is
            // unchanged. A lone " " is both leading and trailing but gets a single backslash,
            // because all the flags feed one test.
            var leadingSpace = i == 0 && (c == '#' || c == ' ');
            var trailingSpace = c == ' ' && i == value.Length - 1;
            if (special || leadingSpace || trailingSpace)
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    //  Internals
    // ------------------------------------------------------------------

    private async Task<AdPrincipalLookup> QueryAsync(
        AdDomain domain, string filter, string? searchBaseDn, CancellationToken ct)
    {
        string baseDn;
        try
        {
            baseDn = !string.IsNullOrWhiteSpace(searchBaseDn)
                ? searchBaseDn
                : !string.IsNullOrWhiteSpace(domain.BaseDn)
                    ? domain.BaseDn
                    : DeriveBaseDn(domain.LdapHost);

            // The connection is created here and bound inside Task.Run; the using disposes it only
            // after the awaited search returns.
            using var connection = BuildConnection(domain);

            var response = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                connection.Bind();

                var request = new System.DirectoryServices.Protocols.SearchRequest(
                    baseDn,
                    filter,
                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                    ["userAccountControl", "objectSid", "userPrincipalName"]);

                request.TimeLimit = TimeSpan.FromSeconds(domain.TimeoutSeconds);

                return (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(request);
            }, ct);

            // Only the first entry is classified; any further matches are ignored.
            if (response.Entries.Count == 0)
                return AdLookupResult.NotFound;

            var entry = response.Entries[0];

            // objectSid is binary and immutable.
            var sid = ReadObjectSid(entry);

            // UPN (possibly empty): an AD computer object might have no UPN, and
            // an empty value is a normal outcome, not an error.
            string? actualUpn = null;
            var upnAttr = entry.Attributes["userPrincipalName"];
            if (upnAttr is not null && upnAttr.Count > 0)
                actualUpn = upnAttr[0]?.ToString();
            // A whitespace-only UPN is normalised to null as well.
            if (string.IsNullOrWhiteSpace(actualUpn))
                actualUpn = null;

            // Enabled check
            var uacAttr = entry.Attributes["userAccountControl"];
            if (uacAttr is not null && uacAttr.Count > 0)
            {
                var uacStr = uacAttr[0]?.ToString();
                // Disabled is decided only when userAccountControl parses; a missing or unparsable
                // value falls through to Found.
                if (int.TryParse(uacStr, out var uac))
                {
                    // ADS_UF_ACCOUNTDISABLE = 0x0002
                    const int AccountDisable = 0x0002;
                    if ((uac & AccountDisable) != 0)
                        return new AdPrincipalLookup(AdLookupResult.Disabled, sid, actualUpn);
                }
            }

            // sid may be null here when objectSid was missing or malformed, and the result still
            // counts as Found.
            return new AdPrincipalLookup(AdLookupResult.Found, sid, actualUpn);
        }
        catch (OperationCanceledException) { throw; }
        catch (System.DirectoryServices.Protocols.LdapException ex)
        {
            _logger.LogWarning(ex,
                "LDAP query failed for domain {Domain} (filter: {Filter}). ErrorCode={Code}",
                domain.Name, filter, ex.ErrorCode);
            // Password-decryption failures from BuildConnection are not LdapException, so they
            // fall through to the general catch below, which also returns Error.
            return AdLookupResult.Error;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "AD lookup error for domain {Domain} (filter: {Filter})", domain.Name, filter);
            return AdLookupResult.Error;
        }
    }

    /// <summary>
    /// Returns an unbound connection. Every caller calls Bind before sending requests, and the
    /// caller owns and disposes the connection.
    /// </summary>
    private System.DirectoryServices.Protocols.LdapConnection BuildConnection(AdDomain domain, bool skipTlsVerification = false)
    {
        var identifier = new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(
            domain.LdapHost, domain.LdapPort, fullyQualifiedDnsHostName: true, connectionless: false);

        System.DirectoryServices.Protocols.LdapConnection connection;

        // A configured BindDn selects Basic authentication with the decrypted password. With no
        // stored password, DecryptPassword returns null and that null is passed as the
        // credential's password.
        if (!string.IsNullOrWhiteSpace(domain.BindDn))
        {
            var password = DecryptPassword(domain);
            var credential = new System.Net.NetworkCredential(domain.BindDn, password);
            connection = new System.DirectoryServices.Protocols.LdapConnection(identifier, credential,
                System.DirectoryServices.Protocols.AuthType.Basic);
        }
        else
        {
            connection = new System.DirectoryServices.Protocols.LdapConnection(identifier);
        }

        connection.SessionOptions.ProtocolVersion = 3;
        // Referrals are not chased, so referrals to other servers are not followed.
        connection.SessionOptions.ReferralChasing = System.DirectoryServices.Protocols.ReferralChasingOptions.None;
        // Timeout bounds the client-side wait. With TimeoutSeconds of 15, both this and each
        // request's TimeLimit are 15 seconds.
        connection.Timeout = TimeSpan.FromSeconds(domain.TimeoutSeconds);

        if (domain.UseSsl)
        {
            connection.SessionOptions.SecureSocketLayer = true;
            // Certificate checks are turned off only under LDAPS. The accept-all callback is
            // applied when either the domain flag or the argument asks for it, and without UseSsl
            // neither has any effect.
            if (domain.SkipTlsVerification || skipTlsVerification)
            {
                connection.SessionOptions.VerifyServerCertificate =
                    (_, _) => true;
            }
        }

        return connection;
    }

    private string? DecryptPassword(AdDomain domain)
    {
        // No stored ciphertext means no password: the result is null, not an error.
        if (string.IsNullOrWhiteSpace(domain.BindPasswordProtected))
            return null;

        try
        {
            return _protector.Unprotect(domain.BindPasswordProtected);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to decrypt bind password for AD domain {Domain}. The password may have been protected with a different key.",
                domain.Name);
            // The original exception is kept as the inner exception. Callers with a general catch
            // turn this into their neutral result, and TestConnectionAsync shows its message to
            // the operator.
            throw new InvalidOperationException(
                $"Cannot decrypt bind password for AD domain '{domain.Name}'. " +
                "Re-enter the password via the UI to re-encrypt it with the current key.", ex);
        }
    }

    /// <summary>Encrypt plaintext bind password for storage. Public helper used by the UI flow.</summary>
    public string ProtectPassword(string plaintext) => _protector.Protect(plaintext);

    /// <summary>
    /// Derive a default DN base from the LDAP host name when no explicit base is configured.
    /// E.g. <c>dc01.corp.example.com</c> → <c>DC=dc01,DC=corp,DC=example,DC=com</c>.
    /// </summary>
    private static string DeriveBaseDn(string ldapHost)
    {
        // Empty labels from stray dots are dropped, so "dc01.corp.example.com." yields the same
        // four labels as the name without the trailing dot.
        var parts = ldapHost.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A host with fewer than two labels, such as a bare short name, gives an empty base.
        if (parts.Length < 2) return string.Empty;
        return string.Join(",", parts.Select(p => $"DC={p}"));
    }

    /// <summary>
    /// Escape an LDAP filter value per RFC 4515 section 3. The five characters that
    /// must be escaped are: <c>\</c> (backslash, must be first), <c>*</c> wildcard,
    /// <c>(</c>, <c>)</c>, and NUL (<c>\0</c>). Without this, a value supplied by an
    /// operator could add arbitrary filter predicates, which constitutes an LDAP
    /// injection vulnerability.
    /// </summary>
    private static string EscapeLdap(string value)
        => value
            .Replace("\\", "\\5c")
            .Replace("*",  "\\2a")
            .Replace("(",  "\\28")
            .Replace(")",  "\\29")
            .Replace("\0", "\\00");
}
