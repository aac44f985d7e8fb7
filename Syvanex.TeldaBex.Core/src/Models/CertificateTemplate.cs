/*
 * Defines the issuance profile a certificate is minted from: lifetime, key algorithm and minimum
 * size, key and extended usages, allowed alternative-name types and how the subject is built. It
 * also carries extra extensions and enrollment policy such as approval, auto-enrollment and
 * self-service. An optional IssuingCaId pins the signing CA, and issued certificates and
 * enrollment requests link back through the two collections.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A certificate template defining profile, key constraints, subject mapping, and enrollment policy.
/// </summary>
public sealed class CertificateTemplate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Lifetime in days. Read with RenewalThresholdDays, the defaults of 365 and 30 put that
    /// threshold at about day 335 of the certificate's life.
    /// </summary>
    public int ValidityDays { get; set; } = 365;
    /// <summary>
    /// No initializer, so a new template takes the enum's zero value unless the caller sets an
    /// algorithm. MinimumKeySizeBits is a separate floor of 2048 bits.
    /// </summary>
    public KeyAlgorithm KeyAlgorithm { get; set; }
    public int MinimumKeySizeBits { get; set; } = 2048;
    /// <summary>
    /// Flags combine with bitwise OR; the default permits digital signature and key encipherment
    /// only.
    /// </summary>
    public KeyUsageFlags KeyUsage { get; set; } = KeyUsageFlags.DigitalSignature | KeyUsageFlags.KeyEncipherment;
    /// <summary>
    /// Both lists start empty rather than null, so readers can iterate without a null check.
    /// </summary>
    public List<string> ExtendedKeyUsageOids { get; set; } = [];
    public List<SanType> AllowedSanTypes { get; set; } = [];
    /// <summary>
    /// Mapping defaults to Manual, with upn as the source field and no expression until one is
    /// assigned.
    /// </summary>
    public SubjectMappingMode SubjectMapping { get; set; } = SubjectMappingMode.Manual;
    public string SubjectMappingSourceField { get; set; } = "upn";
    /// <summary>
    /// Variable expression used to build the certificate subject and subject alternative names.
    /// Example: CN={{machine_name}},OU={{site}},E={{upn}}.
    /// </summary>
    public string? SubjectMappingExpression { get; set; }

    public int RenewalThresholdDays { get; set; } = 30;
    public bool AutoEnrollEnabled { get; set; }
    public bool RequiresApproval { get; set; }
    /// <summary>Days before a certificate's NotAfter date at which a lifecycle advisory alert is fired. 0 = disabled.</summary>
    public int ValidityWarningThresholdDays { get; set; }
    public List<CustomExtension> CustomExtensions { get; set; } = [];
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Optional override of the global CA for this template. When set, the named
    /// CA is the only one eligible to issue under this template and the UI narrows
    /// the issuing-CA dropdown accordingly. When null, the template is CA-agnostic
    /// and defers to the global default-parent-CA setting.
    /// </summary>
    public Guid? IssuingCaId { get; set; }
    public CertificateAuthority? IssuingCa { get; set; }
    /// <summary>
    /// Both timestamps read the clock at construction, so they start nearly equal. Only UpdatedAt
    /// is settable, and the editing code must refresh it.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<IssuedCertificate> IssuedCertificates { get; init; } = [];
    public ICollection<EnrollmentRequest> EnrollmentRequests { get; init; } = [];
    /// <summary>
    /// True for the four system-seed templates (AD-UserCert, Agent-Device, AD-Device-Cert, AD-Deployment)
    /// so the seeder can recognise them after a process restart. Operator-authored templates leave this false.
    /// </summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Optional reference to the <see cref="ValidationAdDomain"/> the preflight enrollment-time AD
    /// validator should consult before issuing. Null selects the either-hook degraded path
    /// (crt.sh only). Set on AD-UserCert / AD-Device-Cert / AD-Deployment; remains null for templates
    /// that do not require AD docking (web server, VPN client, code signing).
    /// </summary>
    public Guid? ValidationAdDomainId { get; set; }

    /// <summary>
    /// Whether this template is surfaced on the self-service portal. False keeps the template out of the
    /// portal catalogue (admin-only); true lets an authenticated domain user from the configured
    /// <see cref="ValidationAdDomain"/> place a request without an admin hand-off.
    /// </summary>
    public bool AvailableSelfService { get; set; }

    /// <summary>
    /// How service handles the Subject of a public browser self-service request.
    /// Unset fails closed: only the authenticating account's FQDN is signed for.
    /// </summary>
    public SelfServiceSubjectMode SelfServiceSubjectMode { get; set; }
}
