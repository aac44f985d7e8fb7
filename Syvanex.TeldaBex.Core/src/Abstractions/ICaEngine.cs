using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// The cryptographic core of the CA. Owns:
/// - Bootstrap (create the active self-signed root, or an intermediate
///   under a specified parent — see <see cref="InitialiseIntermediateAsync"/>)
/// - CSR parsing and template validation
/// - Certificate issuance worker: take a validated request, build + sign the
///   X.509, return PEM and persisted IssuedCertificate row
///
/// Does NOT touch IIS or AD — those live in dedicated services.
/// </summary>
public interface ICaEngine
{
    /// <summary>Create + persist the active CA. A fresh install (no CAs) creates a
    /// self-signed root; with other CAs present this behaves exactly like
    /// <see cref="InitialiseIntermediateAsync"/> under the active CA. Throws if any CA
    /// already exists - ingested, or an earlier root is still active (re-bootstrap
    /// can't orphan certs).</summary>
    Task<CertificateAuthority> InitialiseAsync(CaInitRequest request, CancellationToken ct = default);

    /// <summary>Create an operational intermediate signed by the given parent CA (the
    /// "one extra step"). parentCa is the signing CA and must be CaRole.Root. See
    /// CaEngine.InitialiseIntermediateAsync for the full semantics, including why a
    /// key-only CA record is not a viable parent. Throws if any CA already exists.</summary>
    Task<CertificateAuthority> InitialiseIntermediateAsync(
        CaInitRequest request, CertificateAuthority parentCa, CancellationToken ct = default);

    /// <summary>Currently-active CA, or null if no bootstrap has happened yet.</summary>
    Task<CertificateAuthority?> GetActiveCaAsync(CancellationToken ct = default);

    /// <summary>
    /// Re-issue the active self-signed root with the same private key and subject
    /// but a fresh serial, validity window, AKI/SKI-derived AuthorityKeyId, new
    /// CA-SignerThumbprint, and a freshly built chain PEM. The agent-side machine
    /// pinning trigger (CA-HumanThumbprint) is NOT touched — the same key produces
    /// the same pin on every renewal, so the manual-intervention alert path on
    /// agents does not fire.
    ///
    /// Sets RenewedFromThumbprint = previous CA-SignerThumbprint and
    /// RenewalDueAtUtc = null on the renewed row. Concurrency-checked update.
    ///
    /// The expired root row is left in place — agents need it in the bundle to
    /// verify already-issued leaf certs (and the broader chain coherence
    /// property: every IssuedCertificate.IssuerThumbprint must resolve to a
    /// CaCertificate row). Soft-delete / Replaced marking is a separate
    /// human-approved action.
    /// </summary>
    Task<CertificateAuthority> RenewSelfSignedCaSameKeyAsync(
        CertificateAuthority ca,
        int validityYears,
        CancellationToken ct = default);

    /// <summary>
    /// Mint a fresh RA certificate for the SCEP responder using the CA's
    /// stored RA private key and bump ScepRaCertIssuedAtUtc on the CA row.
    ///
    /// Returns the updated CA. Old RA certs (if any) stay valid until their
    /// natural expiry — no in-flight enrolment can break across the swap.
    /// </summary>
    Task<CertificateAuthority> RotateScepRaCertAsync(
        CertificateAuthority ca,
        CancellationToken ct = default);

    /// <summary>Decrypt a CRS SCEP enveloped data structure using the CA's stored RA private key.</summary>
    Task<byte[]> DecryptScepEnvelopeAsync(
        CertificateAuthority ca, byte[] envelopedDataDer, CancellationToken ct = default);

    /// <summary>Build a CMC SimplePKIResponse carrying the issued leaf cert + CA chain.</summary>
    Task<byte[]> BuildScepSuccessResponseAsync(
        CertificateAuthority ca, string csrPem, string issuedCertPem, byte[] enrolleeCertDer,
        ScepResponseContext context,
        CancellationToken ct = default);

    /// <summary>Build a CMC SimplePKIResponse that instructs the client to poll.</summary>
    Task<byte[]> BuildScepPendingResponseAsync(
        CertificateAuthority ca, ScepResponseContext context, CancellationToken ct = default);

    /// <summary>Build a degenerate PKCS#7 wrapping the CA chain for GetCACert.</summary>
    Task<byte[]> BuildScepCaCertsPkcs7Async(CertificateAuthority ca, CancellationToken ct = default);

    /// <summary>Build a degenerate PKCS#7 wrapping the CA chain for EST GetCACerts (RFC 7030 §4.1).</summary>
    Task<byte[]> BuildEstCaCertsPkcs7Async(CertificateAuthority ca, CancellationToken ct = default);

    /// <summary>Build a CMS SignedData PKCS#7 carrying the issued leaf cert for EST simpleEnroll (RFC 7030 §4.2.3).
    /// No private key is used — the result is a cert-only (detached empty content) SignedData.</summary>
    Task<byte[]> BuildEstEnrollResponsePkcs7Async(
        CertificateAuthority ca, string issuedCertPem, CancellationToken ct = default);

    /// <summary>Parse a PEM CSR (PKCS#10) and return its subject DN + SANs + key info.</summary>
    ParsedCsr ParseCsr(string csrPem);

    /// <summary>Verify the CSR matches template policy: SAN allow-list, DN match enforcement, and—for certificate types
    /// such as Computer Authentication and EAP TLS Server that depend on the agent certificate lifecycle—a trusted agent certificate SAN.
    /// Throws ArgumentException on violation.</summary>
    void ValidateCsrAgainstTemplate(ParsedCsr csr, CertificateTemplate template);

    /// <summary>
    /// Sign the CSR with the CA's key per the request policy. Does not persist.
    /// - subjectDnOverride, when non-empty, replaces the CSR's subject DN for
    ///   the cert being issued (used by server-side AD lookup to substitute the
    ///   canonical AD-derived DN — eliminates attacker-controlled DN strings).
    /// - overrideSans, when non-null, replaces the cert's SubjectAlternativeName
    ///   set entirely (still used by agent enrol for machine certs).
    /// - identitySans, when non-empty, are ADDITIONAL bound SANs appended —
    ///   the server-resolved otherName/UPN values for KDC principals
    ///   (<c>id-pkinit-san</c> / rfc822Name).
    /// </summary>
    Task<CertificateIssuanceResult> IssueAsync(
        CertificateIssuanceRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Build a PEM-encoded PKCS#10 CSR carrying the given subject and SAN set,
    /// signed with the key identified by <paramref name="keyReference"/>.
    /// </summary>
    Task<string> BuildCsrAsync(
        string keyReference, string subjectDn, List<SubjectAlternativeName> sans,
        CancellationToken ct = default);

    /// <summary>
    /// Generate a fresh RSA-2048 keypair, build a PKCS#10 CSR carrying the
    /// given subject and SAN set, and sign it with the CA — all server-side.
    /// The private key never leaves the CA process: returns the issuance
    /// result (which carries KeyPem tied to the issued cert) plus the CSR PEM
    /// for optional persistence.
    /// </summary>
    Task<(CertificateIssuanceResult Result, string PrivateKeyPem)> GenerateAndIssueAsync(
        Guid templateId, string subjectDn, List<SubjectAlternativeName> sans,
        Dictionary<string, string?> metadata,
        Guid? issuingCaId = null,
        CancellationToken ct = default,
        bool allowAgentIdentityCa = false);

    /// <summary>
    /// Build and sign a fresh full CRL for the active CA, carrying every revoked
    /// cert for that CA that has been issued.
    /// </summary>
    Task<CrlResult> GenerateFullCrlAsync(CancellationToken ct = default);

    /// <summary>
    /// Build and sign a delta CRL for the active CA, carrying only revocations
    /// since its last delta+1 CRL.
    /// </summary>
    Task<CrlResult> GenerateDeltaCrlAsync(CancellationToken ct = default);

    /// <summary>Per-CA overload: build and sign a fresh full CRL for the given CA,
    /// carrying every revoked cert issued by that CA. Used by the background CRL worker
    /// so each CA publishes its own CRL independently.</summary>
    Task<CrlResult> GenerateFullCrlAsync(Guid caId, CancellationToken ct = default);

    /// <summary>Per-CA overload: build and sign a delta CRL for the given CA carrying only
    /// revocations since that CA's last delta+1 CRL.</summary>
    Task<CrlResult> GenerateDeltaCrlAsync(Guid caId, CancellationToken ct = default);

    /// <summary>
    /// Parse a DER-encoded RFC 6960 OCSPRequest and produce a signed OCSPResponse from
    /// the active CA's issued certificates. Returns a DER-encoded OCSPResponse
    /// (response status may be successful, tryLater, malformedRequest, internalError, etc.).
    /// </summary>
    Task<byte[]> ProcessOcspRequestAsync(byte[] derEncodedRequest, CancellationToken ct = default);

    /// <summary>Per-CA overload: answer revocation status for the given CA.</summary>
    Task<byte[]> ProcessOcspRequestAsync(Guid caId, byte[] derEncodedRequest, CancellationToken ct = default);

    /// <summary>Parse a PEM cert into an IssuedCertificate.</summary>
    IssuedCertificate ParseCertificate(string pem);

    /// <summary>Build a chain PEM for the given leaf cert. Walks issuer→active-CA.</summary>
    string BuildChainPem(string leafCertPem);

    /// <summary>
    /// Async variant used by EST /cacerts, PFX export, and rendered template substitutions.
    /// Walks the multi-CA chain: leaf → issuing CA → ... → root, stopping at the first CA whose
    /// SignerThumbprint isn't present in the CaCertificates table (i.e. the external trust anchor
    /// that must already be installed on the consumer's host).
    /// </summary>
    Task<string> BuildChainPemAsync(string leafCertPem, CancellationToken ct = default);

    /// <summary>Export a PFX from the given material with strict ECC ↔ AES enforcement.</summary>
    byte[] ExportPfx(PfxExportRequest request);

    /// <summary>Convert DER bytes to a PEM-encoded certificate.</summary>
    string DerToPem(byte[] der, string pemLabel = "CERTIFICATE");

    /// <summary>Decode the DER bytes of the first CERTIFICATE block in a PEM string (multi-block supported).</summary>
    byte[] PemToDer(string pem);

    /// <summary>
    /// Validate a cert chain by piecewise-checking each cert's issuer→subject signature
    /// and walking the issuer codes. Returns a list of human-readable issues — empty
    /// if the chain is sound against this CA. Intended for self-audit.
    /// </summary>
    IReadOnlyList<string> ValidateChain(string certPem, string? chainPem = null);
}
