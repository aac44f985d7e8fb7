/*
 * Captures one incoming enrollment from arrival through review to issuance. It holds the template
 * and optional CA override that select the signer, the PEM signing request, who sent it and from
 * where, the review outcome, and the serial of the resulting certificate. A group of directory and
 * authentication fields carries the identity evidence gathered for the request, which later stages
 * stamp onto the issued certificate.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Represents an inbound certificate enrollment request from any protocol
/// (SCEP, REST API, ACME, or administrative issuance).
/// </summary>
public sealed class EnrollmentRequest
{
    /// <summary>
    /// A fresh Guid per object; init-only, so it cannot change once the object is built.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// A non-nullable Guid, so a request built without a template carries Guid.Empty rather than
    /// null.
    /// </summary>
    public Guid TemplateId { get; set; }
    public CertificateTemplate? Template { get; set; }
    /// <summary>
    /// Caller-specified CA that overrides the template's
    /// <see cref="CertificateTemplate.IssuingCaId"/>. Null defers to the template's
    /// override, then to the global default-CA setting, in that order. Rejected at
    /// the API layer when it disagrees with the template's own override.
    /// </summary>
    public Guid? OverrideCaId { get; set; }
    public CertificateAuthority? OverrideCa { get; set; }
    /// <summary>
    /// The signing request as PEM text, required at construction; nothing here parses or checks it.
    /// </summary>
    public required string CsrPem { get; set; }
    public Guid? DeviceId { get; set; }
    /// <summary>
    /// Optional JSON blob carried alongside the request; its shape is not fixed here.
    /// </summary>
    public string? MetadataJson { get; set; }
    /// <summary>
    /// Neither enum has an initializer, so Protocol and Status start at their zero values until the
    /// intake code assigns them.
    /// </summary>
    public EnrollmentProtocol Protocol { get; set; }
    public EnrollmentRequestStatus Status { get; set; }
    /// <summary>
    /// Free-text requester name, distinct from ApiKeyId and the authenticated fields below, which
    /// record how the caller proved its identity.
    /// </summary>
    public string? RequestedBy { get; set; }
    /// <summary>
    /// API key that carried the request into the system, when Protocol is REST.
    /// Used by the post-commit approval rule walker so a client key can appear in
    /// RequestOrigins. Null for any other protocol — those are admin-portal driven.
    /// </summary>
    public Guid? ApiKeyId { get; set; }
    /// <summary>
    /// Stored as a string, so both IPv4 and IPv6 forms fit. Approval rules with an IpCidr test this
    /// value.
    /// </summary>
    public string? RequestorIpAddress { get; set; }
    /// <summary>
    /// Stamped once at construction. The reviewer time, name and comment below stay null until
    /// someone decides the request.
    /// </summary>
    public DateTime RequestedAt { get; init; } = DateTime.UtcNow;
    public DateTime? ReviewedAt { get; set; }
    public string? ReviewedBy { get; set; }
    public string? ReviewComment { get; set; }
    /// <summary>
    /// Links to the resulting certificate by its serial string, not by identifier, and stays null
    /// while nothing has been issued.
    /// </summary>
    public string? IssuedCertificateSerial { get; set; }
    /// <summary>
    /// SHA-256 hash of the server-generated private key artefact (SCEP flow). Null when
    /// the subscriber holds the key (default — REST flow).
    /// </summary>
    public string? ServerGeneratedKeyRef { get; set; }
    /// <summary>
    /// Security Identifier captured by a post-commit AD lookup against the Validation AD Domain
    /// configured for the template. Populated by <c>AdSidEnrichmentBackgroundService</c> in two
    /// scenarios: (1) enrollments where <see cref="ValidationAdDomain.UseSan"/> was disabled and the
    /// subject was derived from a public AD-managed identity (<c>upn</c>/<c>machine_name</c>/
    /// <c>email</c>) the request carrier cannot otherwise prove; (2) agent enrolment, where the
    /// agent's auth SID is unconditionally bound onto the request as an override regardless of
    /// <c>UseSan</c>. Mirrored as the <c>oid=net_sid</c> SAN attribute on the issued certificate
    /// when present. Null when no SID claim was made (UPN-fallback, SAN-match, or stub auth
    /// configurations).
    /// </summary>
    public string? AdSecurityIdentifier { get; set; }

    /// <summary>
    /// AD userPrincipalName in <c>user@domain</c> form, populated alongside
    /// <see cref="AdSecurityIdentifier"/> for SID-bearing requests so co-existing crt.sh prior-
    /// identity drift hits (which run on UPN) feed the operator-facing cross-identity-location
    /// view. Paired on the data model because the
    /// cert's UPN isn't in the request DB anywhere; only AD knows it. Null when no AD attestation
    /// was captured for this request.
    /// </summary>
    public string? AdUserPrincipalName { get; set; }

    /// <summary>
    /// When true, the AD docking pipeline binds to the AD principal reached through
    /// <see cref="ValidationAdDomain.DockingClaimTypes"/> rather than overwriting the requester-supplied
    /// CN / SAN identity claims with the AD-derived values. Default false preserves the
    /// overwrite behaviour for platform-agnostic templates (web-server, VPN-client, ...) where the
    /// requester legitimately picks the identity. This flag is enabled per-template for
    /// AD-docked templates (AD user certificates) without
    /// breaking other template flows.
    /// </summary>
    public bool PreserveRequestedSubject { get; set; }

    /// <summary>
    /// Subject Security Identifier authenticated by the platform: bearer Entra ID JWT,
    /// bearer Windows AD NTLM/Negotiate token, or mTLS client certificate (in that order).
    /// Pulled directly from the authenticated principal at enrolment time and stamped onto
    /// the request as an override — wins precedence above the webhook hook, the post-commit
    /// crt.sh-priors walk, and the mTLS reissue walk. Within the
    /// confidential profile this makes SID assertion impossible to invent at enrolment time:
    /// the only path to a non-null value is cryptographic platform authentication.
    /// </summary>
    public string? AuthenticatedUserSid { get; set; }

    /// <summary>
    /// Display identifier for the authenticated principal: bearer UPN, bearer NTLM
    /// <c>DOMAIN\account</c>, or mTLS SAN UPN. Stamped onto the issued certificate alongside
    /// <see cref="AuthenticatedUserSid"/> when the template exposes UPN as an allowed SAN type.
    /// </summary>
    public string? AuthenticatedUserAccount { get; set; }
}
