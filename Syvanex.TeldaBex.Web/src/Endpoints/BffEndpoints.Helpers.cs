/*
 * Private helpers shared by the SCEP, EST, API key, syslog, server-settings, public-certificate
 * and dashboard handlers: enum parsing, endpoint URLs and projections, secret and PEM checks,
 * API key minting, the Kestrel overrides path, and the ACME/DNS projections. Projections leave
 * stored secrets out and report only whether one is set.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// Parses an enum name case-insensitively. Blank input gives the enum's lowest value; unknown
    /// text, or digits that name no member of an enum that isn't a set of flags, throw
    /// ArgumentException, which the exception handler answers with 400.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value) where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value)) return Enum.GetValues<TEnum>()[0];
        return Enum.TryParse<TEnum>(value.Trim(), ignoreCase: true, out var parsed)
            && (Enum.IsDefined(parsed) || typeof(TEnum).IsDefined(typeof(FlagsAttribute), false))
            ? parsed
            : throw new ArgumentException($"Unknown {typeof(TEnum).Name} '{value}'. Expected one of: {string.Join(", ", Enum.GetNames<TEnum>())}");
    }

    /// <summary>Like ParseEnum, but blank input keeps <paramref name="fallback"/>.</summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum =>
        string.IsNullOrWhiteSpace(value) ? fallback : ParseEnum<TEnum>(value);

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // SCEP clients commonly speak plain HTTP (/scep is served without TLS), so the HTTP base is
    // preferred. With no server URL set the path alone is returned.
    private static string BuildScepUrl(string? serverUrl, KestrelServerSettings server, string slug) =>
        ServerUrlBuilder.BuildHttpBase(serverUrl, server) + "/scep/" + slug;

    // EST (RFC 7030) runs over TLS, so the HTTPS base is preferred.
    private static string BuildEstUrl(string? serverUrl, KestrelServerSettings server, string slug) =>
        ServerUrlBuilder.BuildHttpsBase(serverUrl, server) + "/.well-known/est/" + slug;

    private static object MapScepEndpoint(ScepEndpoint e, string url) => new
    {
        id = e.Id,
        slug = e.Slug,
        name = e.Name,
        description = e.Description,
        url,
        templateId = e.TemplateId,
        templateName = e.Template?.Name,
        issuingCaId = e.IssuingCaId,
        challengeMode = e.ChallengeMode.ToString(),
        hasStaticPassword = !string.IsNullOrEmpty(e.StaticPasswordProtected),
        tokenExpiryMinutes = e.TokenExpiryMinutes,
        maxTokenUses = e.MaxTokenUses,
        dynamicChallengeUsername = e.DynamicChallengeUsername,
        hasDynamicChallengePassword = !string.IsNullOrEmpty(e.DynamicChallengePasswordProtected),
        dynamicChallengeNdesFormat = e.DynamicChallengeNdesFormat,
        enforceApprovalRules = e.EnforceApprovalRules,
        adProvisioningMode = e.AdProvisioningMode.ToString(),
        provisioningAdDomainId = e.ProvisioningAdDomainId,
        provisioningOuDn = e.ProvisioningOuDn,
        provisioningGroupDn = e.ProvisioningGroupDn,
        provisioningMaxObjects = e.ProvisioningMaxObjects,
        requireGroupMembership = e.RequireGroupMembership,
        cleanUpProvisionedObjects = e.CleanUpProvisionedObjects,
        provisioningNamePrefix = e.ProvisioningNamePrefix,
        allowCertRenewal = e.AllowCertRenewal,
        isEnabled = e.IsEnabled,
        createdAt = e.CreatedAt,
        updatedAt = e.UpdatedAt
    };

    private static object MapEstEndpoint(EstEndpoint e, string url) => new
    {
        id = e.Id,
        slug = e.Slug,
        name = e.Name,
        description = e.Description,
        url,
        templateId = e.TemplateId,
        templateName = e.Template?.Name,
        issuingCaId = e.IssuingCaId,
        enforceApprovalRules = e.EnforceApprovalRules,
        isEnabled = e.IsEnabled,
        createdAt = e.CreatedAt,
        updatedAt = e.UpdatedAt
    };

    /// <summary>
    /// A SCEP secret (static challenge or challenge-URL password) must meet the console password
    /// policy. Blank means "not supplied" and passes; the message names the field.
    /// </summary>
    private static string? ValidateScepSecret(string? secret, string label, SecuritySettings settings)
    {
        if (string.IsNullOrWhiteSpace(secret)) return null;
        var error = PasswordPolicy.Validate(secret, settings);
        return error is null ? null : $"{label}: {error}";
    }

    /// <summary>
    /// The challenge URL needs its username and password together; DynamicAdService mode cannot
    /// mint challenges without both (ScepService refuses it).
    /// </summary>
    private static string? ValidateScepDynamicChallenge(ScepEndpoint ep)
    {
        var hasUser = !string.IsNullOrWhiteSpace(ep.DynamicChallengeUsername);
        var hasPassword = !string.IsNullOrWhiteSpace(ep.DynamicChallengePasswordProtected);
        if (hasUser != hasPassword)
            return "Set both the challenge URL username and password, or neither.";
        if (ep.ChallengeMode == ScepChallengeMode.DynamicAdService && !hasUser)
            return "Challenge mode DynamicAdService needs a challenge URL username and password.";
        return null;
    }

    /// <summary>
    /// AD provisioning needs an enabled AD domain; Create mode also needs a target OU and a
    /// non-negative object cap (the rules ScepAdProvisioningService applies at enrolment).
    /// Prestaged objects are not provisioned at enrolment, so that mode needs none of them.
    /// </summary>
    private static async Task<string?> ValidateScepProvisioningAsync(ScepEndpoint ep, IAdDomainRepository adDomains, CancellationToken ct)
    {
        if (ep.AdProvisioningMode is ScepAdProvisioningMode.None or ScepAdProvisioningMode.Prestage) return null;
        if (ep.ProvisioningAdDomainId is not { } domainId)
            return "AD provisioning needs an AD domain.";
        var domain = await adDomains.GetByIdAsync(domainId, ct);
        if (domain is null || !domain.IsEnabled)
            return "The AD domain chosen for provisioning is missing or disabled.";
        if (ep.AdProvisioningMode == ScepAdProvisioningMode.Create && string.IsNullOrWhiteSpace(ep.ProvisioningOuDn))
            return "Create-mode provisioning needs a target OU.";
        if (ep.ProvisioningMaxObjects < 0)
            return "The provisioning object cap cannot be negative (0 means no cap).";
        return null;
    }

    /// <summary>True when the text holds at least one PEM certificate and every one of them parses.</summary>
    private static bool TryValidateCertificatePem(string pem, out string error)
    {
        try
        {
            var certs = new X509Certificate2Collection();
            certs.ImportFromPem(pem);
            error = certs.Count == 0 ? "no CERTIFICATE block found." : string.Empty;
            return certs.Count > 0;
        }
        catch (CryptographicException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // URL-safe base64 of 32 random bytes; only its hash is stored.
    private static string GenerateRawKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    // The same hash the X-Api-Key handler looks keys up by.
    private static string HashKey(string raw) => ApiKeyAuthenticationHandler.HashKey(raw);

    /// <summary>
    /// The JSON file the server-settings handlers write Kestrel overrides to; startup adds it as an
    /// optional configuration source. TeldaBex:KestrelOverridesPath overrides the default
    /// appsettings.Kestrel.json in the content root.
    /// </summary>
    internal static string ResolveKestrelOverridesPath(IWebHostEnvironment env, IConfiguration config)
    {
        var configured = config["TeldaBex:KestrelOverridesPath"];
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(env.ContentRootPath, "appsettings.Kestrel.json")
            : configured;
    }

    // The issued certificate counts as expiring when it is active and lapses within 30 days.
    internal static bool IsExpiring(IssuedCertificate c, DateTime now) =>
        c.Status == CertificateStatus.Active && c.NotAfter > now && c.NotAfter <= now.AddDays(30);

    // A readable name for an ACME directory, for the connection list.
    private static string DescribeAcmeProvider(string? directoryUrl)
    {
        if (!Uri.TryCreate(directoryUrl, UriKind.Absolute, out var uri)) return "Custom";
        var host = uri.Host.ToLowerInvariant();
        if (host.EndsWith("letsencrypt.org")) return host.Contains("staging") ? "Let's Encrypt (staging)" : "Let's Encrypt";
        if (host.EndsWith("zerossl.com")) return "ZeroSSL";
        if (host.EndsWith("pki.goog")) return "Google Trust Services";
        if (host.EndsWith("buypass.com")) return "Buypass";
        return host;
    }

    private static object MapDnsProviderRecord(DnsProviderRecord r) => new
    {
        r.Id,
        r.Name,
        r.ProviderType,
        r.IsActive,
        r.CloudflareAccountId,
        r.CloudflareZoneId,
        HasCloudflareApiToken = !string.IsNullOrEmpty(r.CloudflareApiToken),
        r.Route53AccessKeyId,
        r.Route53Region,
        r.Route53HostedZoneId,
        HasRoute53SecretAccessKey = !string.IsNullOrEmpty(r.Route53SecretAccessKey),
        r.AzureTenantId,
        r.AzureClientId,
        r.AzureSubscriptionId,
        r.AzureResourceGroup,
        r.AzureZoneName,
        HasAzureClientSecret = !string.IsNullOrEmpty(r.AzureClientSecret),
        r.CreatedAt,
        r.UpdatedAt
    };

    private static object MapPublicCertSummary(PublicCertificate c) => new
    {
        c.Id,
        c.CommonName,
        c.SubjectAlternativeNames,
        Status = c.Status.ToString(),
        c.IssuingCa,
        c.Thumbprint,
        c.NotBefore,
        c.NotAfter,
        RenewalProvider = c.RenewalProvider.ToString(),
        ChallengeType = c.ChallengeType.ToString(),
        c.AcmeAccountId,
        c.DnsProviderId,
        c.RenewalTriggerDays,
        c.IsActive,
        HasPrivateKey = !string.IsNullOrWhiteSpace(c.EncryptedPfxBase64),
        c.LastRenewedAt,
        c.LastDeployedAt
    };

    private static object MapPublicCertDetail(PublicCertificate c) => new
    {
        c.Id,
        c.CommonName,
        c.SubjectAlternativeNames,
        Status = c.Status.ToString(),
        c.IssuingCa,
        c.Thumbprint,
        c.SerialNumber,
        c.CertificatePem,
        c.NotBefore,
        c.NotAfter,
        RenewalProvider = c.RenewalProvider.ToString(),
        RenewalConfig = ParseJsonOrNull(c.RenewalConfigJson),
        ChallengeType = c.ChallengeType.ToString(),
        CertKeyAlgorithm = c.CertKeyAlgorithm.ToString(),
        c.AcmeAccountId,
        c.DnsProviderId,
        c.RenewalTriggerDays,
        c.IsActive,
        HasPrivateKey = !string.IsNullOrWhiteSpace(c.EncryptedPfxBase64),
        c.CreatedAt,
        c.UpdatedAt,
        c.LastRenewedAt,
        c.LastDeployedAt
    };

    // The records an operator must publish for DNS-01 and the per-domain authorization state.
    private static object MapOrderSummary(AcmeOrder o) => new
    {
        o.Id,
        Status = o.Status.ToString(),
        ChallengeType = o.ChallengeType.ToString(),
        DnsChallengeRecords = ParseJsonOrNull(o.DnsChallengeRecordsJson),
        DnsAutoPublishedDomains = ParseStringListOrNull(o.DnsAutoPublishedDomainsJson),
        Authorizations = MapAuthorizationStatuses(o.AuthorizationsJson),
        o.AuthorizationExpiry,
        o.ErrorMessage,
        o.CreatedAt,
        o.CompletedAt
    };
}
