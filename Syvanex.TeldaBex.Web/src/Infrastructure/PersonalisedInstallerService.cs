/*
 * Builds a downloadable zip that lets a new agent enrol. CreateAsync checks server settings, mints
 * and saves a fresh token, and stages the chosen .msi, a generated config XML and an INSTALL.txt
 * in a temporary folder. It then zips them into a separate temporary file. The plaintext token
 * lives only in memory and, wrapped by AgentConfigTokenCipher against the Site ID, inside the XML.
 * The repository receives only its hash and an eight-character prefix. The static builders are
 * string producers fed with settings and token data, and PersonalisedInstallerException carries
 * the operator-facing precondition messages.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Request for a personalised installer download.
/// </summary>
/// <param name="Label">Operator-facing note stored on the token (who this bundle is for).</param>
/// <param name="ValidityDays">How long the token is accepted for enrolment, in days.</param>
/// <param name="MaxUses">How many agents may enrol with it before it stops working.</param>
public sealed record PersonalisedInstallerRequest(
    string Label,
    int ValidityDays,
    int MaxUses,
    bool ReplaceIdentity = false);

/// <summary>
/// The generated bundle, staged to a temporary file for the endpoint to stream.
/// </summary>
/// <param name="FilePath">Temporary .zip on disk; the caller deletes it once streamed.</param>
public sealed record PersonalisedInstallerResult(
    string FilePath,
    string SuggestedFileName,
    Guid TokenId,
    string TokenPrefix,
    DateTime ExpiresAt,
    int MaxUses,
    string MsiFileName);

/// <summary>
/// A condition the endpoint should return to the operator rather than treat as a fault.
/// The message is safe to show verbatim.
/// </summary>
public sealed class PersonalisedInstallerException : Exception
{
    public PersonalisedInstallerException(string message) : base(message)
    {
    }
}

/// <summary>
/// Assembles a personalised agent installer bundle: the staged .msi + a generated config Xml +
/// an INSTALL.txt, minted with a fresh, scoped, revocable enrolment token.
///
/// Every download gets its own token rather than reusing the server-wide bootstrap token, so a
/// leaked bundle is limited in lifetime and uses and can be revoked on its own.
///
/// Depends on IWebHostEnvironment and therefore lives in the Web layer.
/// </summary>
public sealed class PersonalisedInstallerService(
    IWebHostEnvironment env,
    ISystemSettingsRepository settings,
    IAgentInstallTokenRepository tokens,
    ILogger<PersonalisedInstallerService> logger) : IPersonalisedInstallerService
{
    /// <summary>Maximum is a policy ceiling, not an arbitrary cap: a bootstrap token is a
    /// pre-shared secret and should not be valid indefinitely.</summary>
    public const int MaxValidityDays = 90;
    /// <summary>
    /// Upper bound for MaxUses, applied by Math.Clamp in CreateAsync; larger requests are lowered
    /// silently rather than refused.
    /// </summary>
    public const int MaxUsesCeiling = 500;

    /// <summary>
    /// Preconditions are checked in the order Site ID, server URL, installer, and all of them run
    /// before a token is saved, so a refused request persists nothing. The returned FilePath
    /// belongs to the caller, who must delete it.
    /// </summary>
    public async Task<PersonalisedInstallerResult> CreateAsync(
        PersonalisedInstallerRequest request, string? createdBy, CancellationToken ct = default)
    {
        // Out-of-range values are clamped, not refused. ValidityDays of 0 becomes 1 and 365
        // becomes 90; MaxUses of 0 becomes 1 and 1000 becomes 500.
        var validityDays = Math.Clamp(request.ValidityDays, 1, MaxValidityDays);
        var maxUses = Math.Clamp(request.MaxUses, 1, MaxUsesCeiling);

        var sys = await settings.GetAsync(ct);
        // The Site ID is both written into the XML and passed to the token wrapping, so an unset
        // value stops generation before anything else happens.
        if (sys.SiteId == Guid.Empty)
        {
            throw new PersonalisedInstallerException(
                "This server has no Site ID yet. Save Settings → General once to initialise it.");
        }

        // BuildBaseUrl returns null only for a missing or blank ServerUrl, so any non-blank value
        // passes this check.
        var baseUrl = BuildBaseUrl(sys.ServerUrl);
        if (baseUrl is null)
        {
            throw new PersonalisedInstallerException(
                "Server FQDN is not configured. Set it in Settings → General before generating an installer.");
        }

        // A null here covers three cases with one message: no web root, no downloads folder, or no
        // .msi in it.
        var msi = ResolveWindowsInstaller() ?? throw new PersonalisedInstallerException(
            "No Windows agent installer (.msi) is present in wwwroot/downloads. The server installer stages it there; on a dev checkout, copy one in manually.");

        // TokenPrefix is the first 8 of the token's 43 characters. It appears in INSTALL.txt and
        // the result; the full value never does.
        var plaintext = GenerateToken();
        var token = new AgentInstallToken
        {
            TokenHash = HashToken(plaintext),
            TokenPrefix = plaintext[..8],
            Label = string.IsNullOrWhiteSpace(request.Label) ? null : request.Label.Trim(),
            ExpiresAt = DateTime.UtcNow.AddDays(validityDays),
            MaxUses = maxUses,
            CreatedBy = createdBy,
        };
        // The token is saved before any file is written. The catch below removes only the zip, so
        // if staging or zipping fails, the saved token remains in the repository.
        await tokens.SaveAsync(token, ct);

        // The config XML ships the token wrapped against this server's Site ID.
        var wrappedToken = AgentConfigTokenCipher.Protect(sys.SiteId, plaintext);

        // CreateTempSubdirectory gives each call its own uniquely named folder, so concurrent
        // downloads cannot overwrite each other's staged files.
        var work = Directory.CreateTempSubdirectory("teldabex-installer-");
        // The zip lives in the temp root, outside the staging folder, because finally deletes that
        // folder recursively and the zip must survive for the caller to stream. The N-format Guid
        // supplies 32 hex digits for a unique name.
        var outPath = Path.Combine(Path.GetTempPath(), $"teldabex-installer-{Guid.NewGuid():N}.zip");
        try
        {
            // The .msi keeps its own file name inside the bundle, and INSTALL.txt's msiexec
            // commands use that same name.
            File.Copy(msi.FullName, Path.Combine(work.FullName, msi.Name), overwrite: true);
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark, matching the encoding
            // the XML declaration names.
            await File.WriteAllTextAsync(
                Path.Combine(work.FullName, "teldabex-agent-config.xml"),
                BuildConfigXml(sys.SiteId, baseUrl, wrappedToken, request.ReplaceIdentity),
                new UTF8Encoding(false), ct);
            await File.WriteAllTextAsync(
                Path.Combine(work.FullName, "INSTALL.txt"),
                BuildReadme(msi.Name, token, baseUrl),
                new UTF8Encoding(false), ct);

            // includeBaseDirectory: false puts the three files at the zip root, so extraction
            // leaves the XML beside the .msi, where INSTALL.txt says the installer looks for it.
            ZipFile.CreateFromDirectory(
                work.FullName, outPath, CompressionLevel.Optimal, includeBaseDirectory: false);

            // Short site tag derived from the Site ID for the suggested file name.
            var site = sys.SiteId.ToString("N")[..8];
            // The suggested name joins the first 8 hex digits of the Site ID with today's UTC date
            // as yyyyMMdd. ExpiresAt and MaxUses come from the saved token, so they show the
            // clamped values rather than the request's.
            return new PersonalisedInstallerResult(
                FilePath: outPath,
                SuggestedFileName: $"TeldaBexAgent-{site}-{DateTime.UtcNow:yyyyMMdd}.zip",
                TokenId: token.Id,
                TokenPrefix: token.TokenPrefix,
                ExpiresAt: token.ExpiresAt,
                MaxUses: token.MaxUses,
                MsiFileName: msi.Name);
        }
        catch
        {
            // The zip may not exist yet when the failure happened before CreateFromDirectory ran,
            // hence the existence check.
            try
            {
                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
            }
            catch
            {
                // Best effort; the original exception is rethrown below.
            }
            // A bare throw rethrows the caught exception with its original stack trace, so a
            // PersonalisedInstallerException reaches the caller with its message unchanged.
            throw;
        }
        finally
        {
            // The staging directory (which holds a copy of the .msi) is always removed once the
            // bundle is built; a failure is logged so it cannot mask the real exception.
            try { Directory.Delete(work.FullName, recursive: true); }
            catch (Exception ex) { logger.LogWarning(ex, "Could not delete temp dir {Dir}", work.FullName); }
        }
    }

    /// <summary>
    /// The .msi offered for personalising. Delegates the choice to
    /// <see cref="AgentDownloadCatalog.OrderNewestFirst"/> so the installer bundle and the live
    /// downloads page can never disagree about which installer is current.
    /// </summary>
    FileInfo? ResolveWindowsInstaller()
    {
        var wwwroot = env.WebRootPath;
        if (string.IsNullOrEmpty(wwwroot))
        {
            return null;
        }
        var dir = Path.Combine(wwwroot, "downloads");
        if (!Directory.Exists(dir))
        {
            return null;
        }
        // Only .msi files directly in wwwroot/downloads are considered; subfolders are ignored,
        // and an empty enumeration gives null through FirstOrDefault.
        return AgentDownloadCatalog.OrderNewestFirst(
            new DirectoryInfo(dir).EnumerateFiles("*.msi", SearchOption.TopDirectoryOnly)).FirstOrDefault();
    }

    /// <summary>ServerUrl is stored as a host with optional scheme; the agent wants a full base URL.</summary>
    static string? BuildBaseUrl(string? serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return null;
        }
        var url = serverUrl.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }
        return url.EndsWith('/') ? url : url + "/";
    }

    /// <summary>The agent configuration XML shipped beside the .msi.</summary>
    public static string BuildConfigXml(Guid siteId, string baseUrl, string wrappedToken,
        bool replaceIdentity = false)
    {
        // Variable text passes through Esc, so markup characters in the Site ID, base URL or
        // wrapped token cannot break the XML. The timeout, heartbeat and renewal values are
        // literals, identical in every bundle.
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine("<!--");
        sb.AppendLine("  Syvanex TeldaBex Agent configuration (generated per download).");
        sb.AppendLine();
        sb.AppendLine("  The EnrolmentToken below is scoped to this download: it expires, it is capped to a");
        sb.AppendLine("  limited number of enrolments, and it can be revoked from Settings > Agents at any");
        sb.AppendLine("  time. Treat this file as a credential even so, and delete it after installing.");
        sb.AppendLine("-->");
        // generatedAt is formatted from UTC and ends in a literal Z.
        sb.AppendLine($"<TeldaBexAgentConfig version=\"1.2\" generatedAt=\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\">");
        sb.AppendLine();
        sb.AppendLine("  <!-- Site identity - must match the server Site ID -->");
        sb.AppendLine($"  <SiteId>{Esc(siteId.ToString())}</SiteId>");
        sb.AppendLine();
        // When replaceIdentity is false the ResetIdentity element is left out entirely rather than
        // written as false.
        if (replaceIdentity)
        {
            sb.AppendLine("  <!-- Clear the existing agent identity during install; the agent then enrols as a new device. -->");
            sb.AppendLine("  <ResetIdentity>true</ResetIdentity>");
            sb.AppendLine();
        }
        sb.AppendLine("  <Server>");
        sb.AppendLine($"    <BaseUrl>{Esc(baseUrl)}</BaseUrl>");
        sb.AppendLine("    <RequestTimeoutSeconds>30</RequestTimeoutSeconds>");
        sb.AppendLine("  </Server>");
        sb.AppendLine();
        sb.AppendLine("  <!-- Scoped bootstrap token, AES-256-GCM wrapped against the Site ID above. -->");
        sb.AppendLine($"  <EnrolmentToken encrypted=\"true\">{Esc(wrappedToken)}</EnrolmentToken>");
        sb.AppendLine();
        sb.AppendLine("  <Heartbeat>");
        sb.AppendLine("    <IntervalSeconds>300</IntervalSeconds>");
        sb.AppendLine("    <InitialDelaySeconds>10</InitialDelaySeconds>");
        sb.AppendLine("  </Heartbeat>");
        sb.AppendLine();
        sb.AppendLine("  <Renewal>");
        sb.AppendLine("    <Enabled>true</Enabled>");
        sb.AppendLine("    <IntervalSeconds>3600</IntervalSeconds>");
        sb.AppendLine("    <RenewalThresholdDays>30</RenewalThresholdDays>");
        sb.AppendLine("    <ArchiveOldFiles>true</ArchiveOldFiles>");
        sb.AppendLine("  </Renewal>");
        sb.AppendLine();
        sb.AppendLine("  <Enrollment>");
        sb.AppendLine("    <Enabled>true</Enabled>");
        sb.AppendLine("    <TemplateId></TemplateId>");
        sb.AppendLine("  </Enrollment>");
        sb.AppendLine();
        sb.AppendLine("</TeldaBexAgentConfig>");
        return sb.ToString();
    }

    /// <summary>
    /// Install instructions shipped as INSTALL.txt beside the .msi and its config XML.
    /// </summary>
    static string BuildReadme(string msiName, AgentInstallToken token, string baseUrl)
    {
        // Only the token prefix, expiry and use count are printed here; the full token exists only
        // inside the XML. The expiry and use count come from the saved token, so they match what
        // the repository holds.
        var sb = new StringBuilder();
        sb.AppendLine("Syvanex TeldaBex Agent - personalised installer");
        sb.AppendLine("===============================================");
        sb.AppendLine();
        sb.AppendLine($"Server            : {baseUrl}");
        sb.AppendLine($"Token             : {token.TokenPrefix}... (scoped to this download)");
        sb.AppendLine($"Valid until       : {token.ExpiresAt:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine($"Enrolments allowed: {token.MaxUses}");
        sb.AppendLine();
        sb.AppendLine("Install (elevated PowerShell, from this folder):");
        sb.AppendLine();
        sb.AppendLine("    $p = Start-Process msiexec.exe -Wait -PassThru -ArgumentList `");
        sb.AppendLine($"            '/i', '{msiName}', '/qn'");
        sb.AppendLine("    \"ExitCode: $($p.ExitCode)\"");
        sb.AppendLine();
        sb.AppendLine("ExitCode 0 or 3010 both mean success (3010 = a reboot is pending for an");
        sb.AppendLine("unrelated reason). -Wait matters: without it msiexec returns immediately and a");
        sb.AppendLine("following step can run before the install has finished.");
        sb.AppendLine();
        sb.AppendLine("Read the exit code off a variable as above. Do NOT pipe to");
        sb.AppendLine("'| Select-Object ExitCode' - on Windows PowerShell 5.1 that prints an empty");
        sb.AppendLine("value (it fails to evaluate the property), which looks like a failed install");
        sb.AppendLine("when the install actually succeeded.");
        sb.AppendLine();
        sb.AppendLine("No CONFIG argument is needed: keeping both files in the same folder is what");
        sb.AppendLine("makes this work - the installer auto-discovers teldabex-agent-config.xml when it");
        sb.AppendLine("sits beside the .msi. If you keep the XML somewhere else, name it explicitly");
        sb.AppendLine("(note the double quotes are inside the string, so the path may contain spaces):");
        sb.AppendLine();
        sb.AppendLine("    $config = \"C:\\path\\to\\teldabex-agent-config.xml\"");
        sb.AppendLine("    $p = Start-Process msiexec.exe -Wait -PassThru -ArgumentList `");
        // In the PowerShell double-quoted string, a backtick before a quote escapes it, so msiexec
        // receives CONFIG="<path>" as one property even when the path contains spaces.
        sb.AppendLine($"            '/i', '{msiName}', '/qn', \"CONFIG=`\"$config`\"\"");
        sb.AppendLine("    \"ExitCode: $($p.ExitCode)\"");
        sb.AppendLine();
        sb.AppendLine("A CONFIG path that does not exist is silently ignored - the installer falls");
        sb.AppendLine("back to auto-discovery - so a typo there produces an agent configured from a");
        sb.AppendLine("different file, or an install that fails for a missing BaseUrl, rather than an");
        sb.AppendLine("error naming the path.");
        sb.AppendLine();
        sb.AppendLine("Verify:");
        sb.AppendLine();
        sb.AppendLine("    Get-Service 'Syvanex TeldaBex Agent'");
        sb.AppendLine();
        sb.AppendLine("Delete this folder once the agent has enrolled. The token is scoped and");
        sb.AppendLine("revocable, but it is still a credential until it expires.");
        return sb.ToString();
    }

    /// <summary>
    /// A text node's OuterXml is its value with markup escaped: "a&lt;b&amp;c" becomes
    /// "a&amp;lt;b&amp;amp;c". Quotes are left unchanged, which suits the element content this
    /// helper is used for.
    /// </summary>
    static string Esc(string value) => new XmlDocument().CreateTextNode(value).OuterXml;

    // URL-safe base64 of 32 random bytes; only the lower-case hex SHA-256 of it is stored.
    static string GenerateToken()
    {
        // 32 bytes from the cryptographic generator give 256 bits. Standard base64 of 32 bytes is
        // 44 characters ending in one '=', so the trimmed token is always 43 characters.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
    /// <summary>
    /// SHA-256 yields 32 bytes, so the stored hash is always 64 hex characters. ToHexString emits
    /// upper case, which ToLowerInvariant then lowers.
    /// </summary>
    static string HashToken(string raw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
}
