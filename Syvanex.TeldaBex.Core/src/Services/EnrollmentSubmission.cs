/*
 * Carries one enrollment request into the enrollment service as an immutable set of inputs. Every
 * property has an init accessor, so values are fixed once the object initializer finishes, and
 * only CsrPem and TemplateId must be supplied there. Everything else is optional and defaults to
 * null, false or zero, so consumers must read an absent value as "not provided" rather than as an
 * error. Some fields only make sense together: AuthenticatedUserAccount counts as a binding source
 * only when DeviceOwnershipProvenByCertificate is also true, and AdSecurityIdentifier matters only
 * for XPW templates. Metadata starts as an empty dictionary, so it is not null by default, but its
 * contents can still change after construction.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Inputs for <see cref="EnrollmentService.SubmitAsync(EnrollmentSubmission, System.Threading.CancellationToken)"/>.
/// Captures everything needed to evaluate policy, persist a request,
/// and (if approved) issue a certificate.
/// </summary>
public sealed class EnrollmentSubmission
{
    /// <summary>PEM-encoded PKCS#10 CSR.</summary>
    public required string CsrPem { get; init; }

    /// <summary>Template the requester wants to be evaluated against.</summary>
    public required Guid TemplateId { get; init; }

    /// <summary>
    /// Optional explicit device binding. When null the service may attempt
    /// to resolve the device from a mTLS-presented client certificate.
    /// </summary>
    public Guid? DeviceId { get; init; }

    /// <summary>
    /// Optional explicit CA override. Rejected at service level unless
    /// <see cref="RequestedBy"/> is role-privileged; the API layer enforces
    /// this before invoking. Included here so the service can double-check.
    /// </summary>
    public Guid? OverrideCaId { get; init; }

    /// <summary>
    /// This property is neither required nor nullable, so a submission that omits it silently
    /// carries the enum's zero-valued member instead of failing construction.
    /// </summary>
    public EnrollmentProtocol Protocol { get; init; }

    /// <summary>
    /// Authenticated principal identifier the request is submitted on
    /// behalf of. Used for audit logging, per-user template grants, and
    /// manager approval routing decisions.
    /// </summary>
    public string? RequestedBy { get; init; }

    /// <summary>
    /// This is a plain string with no format check here, so any text, including an empty string,
    /// passes through unchanged to whatever consumes it.
    /// </summary>
    public string? RequestorIpAddress { get; init; }
    /// <summary>
    /// This stays null whenever the caller does not set it, and this type never checks the id
    /// against anything.
    /// </summary>
    public Guid? ApiKeyId { get; init; }

    /// <summary>
    /// This is an opaque reference that nothing in this class reads or validates; it stays null
    /// unless the caller assigns it.
    /// </summary>
    public string? ServerGeneratedKeyRef { get; init; }

    /// <summary>
    /// Loopwire-Client 1.1 binding identifier — the authenticated user's
    /// Active Directory ObjectGUID. The CA refuses to sign XPW certs whose
    /// resolved UPN value doesn't match this GUID's AD attributes.
    /// Required for XPW templates; ignored for other templates.
    /// </summary>
    public string? AdSecurityIdentifier { get; init; }

    /// <summary>
    /// Loopwire-Client 1.0 fallback binding identifier — the authenticated
    /// user's AD UserPrincipalName. Used when the caller can't reliably
    /// resolve the ObjectGUID (e.g. some 1.0 clients). Weaker than the
    /// GUID binding since UPNs are mutable, but still scopes signing to a
    /// specific identity.
    /// </summary>
    public string? AdUserPrincipalName { get; init; }

    /// <summary>
    /// When <c>true</c>, the subject Common Name is taken verbatim from
    /// the CSR rather than re-derived from the AD principal. Used by
    /// server-side enrollers (Cisco, Aruba, Fortinet, Ruckus push-mode)
    /// where the target device identifies itself by a specific CN
    /// (MAC address, hostname, etc.) and that identifier doesn't
    /// correspond to the AD UPN or SAM that triggered the push. Callers
    /// MUST have already authenticated and authorized the target — the
    /// CSR CN is trusted.
    /// </summary>
    public bool PreserveRequestedSubject { get; init; }

    /// <summary>
    /// The SID of the User-JWT subject this CSR was submitted on behalf
    /// of (per the request envelope). Used for XPW SID binding: when the
    /// template requires <c>id-ms-sid</c>, the CSR's declared SID must
    /// match this value. Ignored when no JWT was supplied (Device:* and
    /// Script:* submissions don't represent a user identity).
    /// </summary>
    public string? AuthenticatedUserSid { get; init; }

    /// <summary>
    /// The User-JWT subject's NT account name (e.g. <c>CORP\alice</c>),
    /// used by XPW when AD-resolved SAM/UPN values aren't authoritative —
    /// because the AD lookup couldn't be performed (directory unsearchable
    /// in this configuration) or because the requester's identity is in
    /// fact authoritative via the JWT.
    ///
    /// <para>
    /// Contract: when this field is non-null AND
    /// <see cref="DeviceOwnershipProvenByCertificate"/> is <c>true</c>,
    /// the listed account is a proven CSR-binding fallback. Any bound
    /// field in BindFields (SAM, UPN, or SID) accepts this value as an
    /// alternative to the AD-resolved value. This is a deliberate
    /// weakening, taken only after the device has cryptographically
    /// proven ownership of the account.
    /// </para>
    ///
    /// <para>
    /// When the proof flag is <c>false</c>, even a populated
    /// <c>AuthenticatedUserAccount</c> is treated as advisory only:
    /// bound fields must still match the AD-resolved values and the
    /// signing path fails closed if AD is unable to supply them. The
    /// AKI-trust check still applies independently.
    /// </para>
    /// </summary>
    public string? AuthenticatedUserAccount { get; init; }

    /// <summary>
    /// True when the Loopwire device client successfully demonstrated
    /// possession of a machine certificate whose Subject sAMAccountName
    /// equals <see cref="AuthenticatedUserAccount"/> — i.e., the
    /// enrollment handler validated a proof-of-possession handshake
    /// completed against the device's preexisting machine cert (the same
    /// root of trust the device relied on to authenticate to the LWP
    /// gateway in the first place).
    ///
    /// <para>
    /// This flag is the explicit attestation that Loopwire-layer
    /// validation has occurred. The CA gate (see
    /// <see cref="AuthenticatedUserAccount"/>) only honors the JWT
    /// fallback when this flag is set; values populated from a JWT
    /// alone are ignored when the flag is <c>false</c>.
    /// </para>
    ///
    /// <para>
    /// Set by the XPW-CSR API layer after building and firing the
    /// Loopwire proof-of-possession handshake. Any non-null non-empty
    /// <see cref="AuthenticatedUserAccount"/> populated by the API
    /// handler must be accompanied by this flag for the CA to accept
    /// it as a valid binding source.
    /// </para>
    /// </summary>
    public bool DeviceOwnershipProvenByCertificate { get; init; }

    /// <summary>
    /// Free-form requester-supplied metadata (client OS, agent version,
    /// request source). Persisted unvalidated.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new();
}
