/*
 * Defines the fixed catalogue of built-in certificate templates, together with the stable
 * identifiers and extended key usage OIDs they use. Every template property builds a new
 * CertificateTemplate on each read, and the two list properties call those getters, so each access
 * returns fresh objects that callers can change without touching the defaults. The public list and
 * the internal-inclusive list differ only by the agent template, which IsInternal recognises by
 * its fixed Id alone.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Templates;

/// <summary>
/// Ships with pre-defined certificate templates.
/// </summary>
public static class BuiltInTemplates
{
    /// <summary>
    /// Fixed identifiers give each built-in template the same Id on every run, so callers and
    /// IsInternal match templates by Id; because the getters return new objects, two reads of one
    /// template are never reference-equal.
    /// </summary>
    public static readonly Guid UserAuthId = new("11111111-0000-0000-0000-000000000001");
    public static readonly Guid DeviceMachineId = new("11111111-0000-0000-0000-000000000002");
    public static readonly Guid WebServerId = new("11111111-0000-0000-0000-000000000003");
    public static readonly Guid CodeSigningId = new("11111111-0000-0000-0000-000000000004");
    public static readonly Guid AgentMtlsId = new("11111111-0000-0000-0000-000000000005");
    public static readonly Guid SmartCardLogonId = new("11111111-0000-0000-0000-000000000006");

    /// <summary>
    /// Standard extended key usage OIDs; each template's ExtendedKeyUsageOids list is built from
    /// these strings.
    /// </summary>
    public const string EkuClientAuth = "1.3.6.1.5.5.7.3.2";
    public const string EkuEmailProtection = "1.3.6.1.5.5.7.3.4";
    public const string EkuServerAuth = "1.3.6.1.5.5.7.3.1";
    public const string EkuCodeSigning = "1.3.6.1.5.5.7.3.3";
    public const string EkuOcspSigning = "1.3.6.1.5.5.7.3.9";
    /// <summary>
    /// This OID sits outside the 1.3.6.1.5.5.7.3 arc that the other constants share.
    /// </summary>
    public const string EkuSmartCardLogon = "1.3.6.1.4.1.311.20.2.2";
    public const string EkuTimestamping = "1.3.6.1.5.5.7.3.8";

    /// <summary>
    /// Auto-enrolled without approval, with the subject taken from the upn field. Like every
    /// template except AgentMtls, it starts with IsActive false. A zero
    /// ValidityWarningThresholdDays is used by every template except WebServer.
    /// </summary>
    public static CertificateTemplate UserAuth => new()
    {
        Id = UserAuthId,
        Name = "UserAuth",
        Description = "User authentication certificates. Subject derived from UPN. Auto-enroll enabled.",
        ValidityDays = 365,
        KeyAlgorithm = KeyAlgorithm.Rsa2048,
        MinimumKeySizeBits = 2048,
        ExtendedKeyUsageOids = [EkuClientAuth, EkuEmailProtection],
        KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment,
        AllowedSanTypes = [SanType.Upn, SanType.Rfc822Name],
        SubjectMapping = SubjectMappingMode.Upn,
        SubjectMappingSourceField = "upn",
        AutoEnrollEnabled = true,
        RequiresApproval = false,
        RenewalThresholdDays = 30,
        ValidityWarningThresholdDays = 0,
        IsBuiltIn = true,
        IsActive = false
    };

    public static CertificateTemplate DeviceMachine => new()
    {
        Id = DeviceMachineId,
        Name = "DeviceMachine",
        Description = "Machine/device certificates. Subject from FQDN. SAN includes device URI. Auto-enroll enabled.",
        ValidityDays = 365,
        KeyAlgorithm = KeyAlgorithm.Rsa2048,
        MinimumKeySizeBits = 2048,
        ExtendedKeyUsageOids = [EkuClientAuth, EkuServerAuth],
        KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment,
        AllowedSanTypes = [SanType.DnsName, SanType.Uri, SanType.IpAddress],
        SubjectMapping = SubjectMappingMode.Fqdn,
        SubjectMappingSourceField = "fqdn",
        AutoEnrollEnabled = true,
        RequiresApproval = false,
        RenewalThresholdDays = 30,
        ValidityWarningThresholdDays = 0,
        IsBuiltIn = true,
        IsActive = false
    };

    /// <summary>
    /// The only template with a nonzero warning threshold. Its value of 398 is below its own
    /// 730-day ValidityDays, so the default validity already exceeds the threshold by 332 days. The
    /// subject comes from manual input, and enrollment is neither automatic nor approval-gated.
    /// </summary>
    public static CertificateTemplate WebServer => new()
    {
        Id = WebServerId,
        Name = "WebServer",
        Description = "TLS server certificates. Manual enrollment. Warning shown if validity exceeds 398 days.",
        ValidityDays = 730,
        KeyAlgorithm = KeyAlgorithm.Rsa2048,
        MinimumKeySizeBits = 2048,
        ExtendedKeyUsageOids = [EkuServerAuth],
        KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment,
        AllowedSanTypes = [SanType.DnsName, SanType.IpAddress],
        SubjectMapping = SubjectMappingMode.Manual,
        AutoEnrollEnabled = false,
        RequiresApproval = false,
        RenewalThresholdDays = 30,
        ValidityWarningThresholdDays = 398,
        IsBuiltIn = true,
        IsActive = false
    };

    /// <summary>
    /// An empty AllowedSanTypes permits no alternative-name types. Auto-enroll off with
    /// RequiresApproval true is a combination shared only with SmartCardLogon. Key usage pairs
    /// DigitalSignature with NonRepudiation instead of KeyEncipherment.
    /// </summary>
    public static CertificateTemplate CodeSigning => new()
    {
        Id = CodeSigningId,
        Name = "CodeSigning",
        Description = "Code signing certificates. Manual enrollment. ECDSA P-256 recommended.",
        ValidityDays = 365,
        KeyAlgorithm = KeyAlgorithm.Rsa2048,
        MinimumKeySizeBits = 2048,
        ExtendedKeyUsageOids = [EkuCodeSigning],
        KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.NonRepudiation,
        AllowedSanTypes = [],
        SubjectMapping = SubjectMappingMode.Manual,
        AutoEnrollEnabled = false,
        RequiresApproval = true,
        RenewalThresholdDays = 30,
        ValidityWarningThresholdDays = 0,
        IsBuiltIn = true,
        IsActive = false
    };

    /// <summary>
    /// Uses the same UPN subject mapping and source field as UserAuth, but allows only the Upn SAN
    /// type, has auto-enroll off and requires approval.
    /// </summary>
    public static CertificateTemplate SmartCardLogon => new()
    {
        Id = SmartCardLogonId,
        Name = "SmartCardLogon",
        Description = "Smart-card certificates for Active Directory smart-card logon. Subject/UPN from metadata. Manual enrollment, requires approval.",
        ValidityDays = 365,
        KeyAlgorithm = KeyAlgorithm.Rsa2048,
        MinimumKeySizeBits = 2048,
        ExtendedKeyUsageOids = [EkuClientAuth, EkuSmartCardLogon],
        KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment,
        AllowedSanTypes = [SanType.Upn],
        SubjectMapping = SubjectMappingMode.Upn,
        SubjectMappingSourceField = "upn",
        AutoEnrollEnabled = false,
        RequiresApproval = true,
        RenewalThresholdDays = 30,
        ValidityWarningThresholdDays = 0,
        IsBuiltIn = true,
        IsActive = false
    };

    /// <summary>
    /// The only template created with IsActive true and the only one left out of All; IsInternal
    /// recognises it by its Id. Its 730-day validity has a zero warning threshold, unlike
    /// WebServer.
    /// </summary>
    public static CertificateTemplate AgentMtls => new()
    {
        Id = AgentMtlsId,
        Name = "AgentMtls",
        Description = "Internal mTLS client certificate for Syvanex TeldaBex agent identity. Auto-enrolled at bootstrap.",
        ValidityDays = 730,
        KeyAlgorithm = KeyAlgorithm.Rsa2048,
        MinimumKeySizeBits = 2048,
        ExtendedKeyUsageOids = [EkuClientAuth],
        KeyUsage = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment,
        AllowedSanTypes = [SanType.DnsName],
        SubjectMapping = SubjectMappingMode.Fqdn,
        AutoEnrollEnabled = true,
        RequiresApproval = false,
        RenewalThresholdDays = 30,
        ValidityWarningThresholdDays = 0,
        IsBuiltIn = true,
        IsActive = true
    };

    /// <summary>
    /// The public list holds every template except AgentMtls, in a fixed order. Each read builds a
    /// new list of new template objects.
    /// </summary>
    public static IReadOnlyList<CertificateTemplate> All => [UserAuth, DeviceMachine, WebServer, CodeSigning, SmartCardLogon];

    /// <summary>
    /// Keeps the same order as All with AgentMtls appended last, so the first five positions match
    /// between both lists. IsInternal below checks only AgentMtlsId, so any other Guid, including
    /// an unknown one, returns false.
    /// </summary>
    public static IReadOnlyList<CertificateTemplate> AllIncludingInternal => [UserAuth, DeviceMachine, WebServer, CodeSigning, SmartCardLogon, AgentMtls];

    /// <summary>
    /// Returns whether the template is internal and should not be displayed in public template lists.
    /// </summary>
    public static bool IsInternal(Guid templateId) => templateId == AgentMtlsId;
}
