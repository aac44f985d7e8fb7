/*
 * Performs certificate authority operations with BouncyCastle, keeping CA keys behind a key
 * storage provider that hands back PEM whenever something must be signed. CA records, templates
 * and issued-certificate records are read from and written back to repositories. Creating,
 * renewing or issuing builds an X.509 generator, embeds per-CA CRL and OCSP URLs, signs it and
 * persists the result. CRLs and OCSP answers come from stored revocation state, and a CA's CRL
 * counters advance only after a list is built. SCEP and EST replies are CMS structures; SCEP ones
 * are signed by a per-CA RA key created on first use and cached on the CA record.
 */
using System.Formats.Asn1;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using BouncyCastleX509 = Org.BouncyCastle.Asn1.X509;
using CertificateStatus = Syvanex.TeldaBex.Core.Models.CertificateStatus;

namespace Syvanex.TeldaBex.Core.Crypto;

/// <summary>
/// Default CA engine backed by BouncyCastle.
/// Supports RSA-2048/4096 and ECDSA P-256/P-384.
/// </summary>
public sealed class BouncyCastleCaEngine : ICaEngine
{
  private readonly IKeyStorageProvider _keyStorage;
  private readonly ICaRepository _caRepository;
  private readonly ICertificateRepository _certRepository;
  private readonly ITemplateRepository _templateRepository;
  private readonly ISystemSettingsRepository _settingsRepository;
  /// <summary>
  /// Receives each newly created root or intermediate certificate right after its CA record is
  /// saved.
  /// </summary>
  private readonly ICaTrustStore _trustStore;
  private readonly ILogger<BouncyCastleCaEngine> _logger;
  /// <summary>
  /// One generator shared by serial numbers, every signature factory and PFX salt generation.
  /// </summary>
  private readonly SecureRandom _secureRandom;

  /// <summary>
  /// Printable-string values written into the messageType and pkiStatus signed attributes of
  /// CertRep replies; success and pending are the only statuses this class emits.
  /// </summary>
  private const string ScepMessageTypeCertRep = "3";
  private const string ScepPkiStatusSuccess = "0";
  private const string ScepPkiStatusPending = "3";

  public BouncyCastleCaEngine(
      IKeyStorageProvider keyStorage,
      ICaRepository caRepository,
      ICertificateRepository certRepository,
      ITemplateRepository templateRepository,
      ISystemSettingsRepository settingsRepository,
      ICaTrustStore trustStore,
      ILogger<BouncyCastleCaEngine> logger)
  {
    _keyStorage = keyStorage;
    _caRepository = caRepository;
    _certRepository = certRepository;
    _templateRepository = templateRepository;
    _settingsRepository = settingsRepository;
    _trustStore = trustStore;
    _logger = logger;
    // Every dependency is taken as given with no null checks, so a missing one surfaces only when
    // the first operation that uses it runs.
    _secureRandom = new SecureRandom();
  }

  // ─── Revocation endpoint URLs baked into issued certificates ────────────
  //
  // CRL and OCSP are served over plain HTTP, so an HTTPS-prefixed base URL is
  // rewritten to HTTP before it is embedded in the CRL Distribution Point and
  // Authority Information Access extensions of an issued certificate.

  /// <summary>
  /// Rewrites an <c>https://</c> base URL to <c>http://</c> (dropping any explicit port)
  /// so issued certificates embed HTTP CRL/OCSP references. Other schemes are kept;
  /// the trailing slash is trimmed. Returns an empty string for a blank input.
  /// </summary>
  internal static string ResolveRevocationBaseUrl(string baseUrl)
  {
    // Null, empty and whitespace-only input all yield an empty string, which makes every embedded
    // CRL and OCSP URI a bare path.
    if (string.IsNullOrWhiteSpace(baseUrl))
    {
      return string.Empty;
    }

    // A relative or malformed value only has its scheme text swapped and its trailing slash
    // removed; any port stays in place.
    if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
    {
      // Fallback string-only rewrite if the URL doesn't parse cleanly.
      return baseUrl
          .Replace("https://", "http://", StringComparison.OrdinalIgnoreCase)
          .TrimEnd('/');
    }

    // An https base with an explicit port and a trailing slash comes out as http with no port and
    // no trailing slash; the path is kept.
    if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
    {
      var b = new UriBuilder(uri)
      {
        Scheme = Uri.UriSchemeHttp,
        Port = -1
      };
      // UriBuilder.Uri re-adds a slash after a bare host, so the trim is needed to keep base plus
      // "/crl/..." from doubling the separator.
      return b.Uri.ToString().TrimEnd('/');
    }

    // Http and other schemes keep their port; only the trailing slash goes.
    return uri.ToString().TrimEnd('/');
  }

  /// <summary>
  /// CRL endpoint path for a specific CA. The serve root is fixed; each CA
  /// gets its own subdirectory so the URL reveals which CA a CRL belongs to.
  /// </summary>
  internal static string CrlPathFor(Guid caId)
  {
    // The "D" format gives the 36-character hyphenated lowercase GUID, so the same id always
    // yields the same path and ParseRevocationUrls can swap the "/full.crl" suffix for
    // "/delta.crl".
    return $"/crl/{caId:D}/full.crl";
  }

  internal static string DeltaCrlPathFor(Guid caId)
  {
    // Shares the full CRL's directory so a delta URL can be derived from a full one by changing
    // only the file name.
    return $"/crl/{caId:D}/delta.crl";
  }

  internal static string OcspPathFor(Guid caId)
  {
    // Per-CA responder path; ProcessOcspRequestAsync(Guid, ...) is the overload that answers for a
    // specific CA.
    return $"/ocsp/{caId:D}";
  }

  // ─── Lifecycle ──────────────────────────────────────────────────────────

  /// <inheritdoc/>
  public async Task<CertificateAuthority> InitialiseAsync(
      CaInitRequest request, CancellationToken ct = default)
  {
    // Builds a self-signed root: the key is created in storage first, the CA id is fixed before
    // any path is derived so the embedded URLs name it, and the record is saved before the
    // certificate is installed in the trust store.
    _logger.LogInformation("Initialising new CA: {Name}", request.CommonName);

    // Attributes are emitted in the order CN, OU, O, L, ST, C, with blank optional parts left out.
    var subjectDn = BuildSubjectDn(request.CommonName, request.Organization,
        request.OrganizationalUnit, request.Country, request.State, request.Locality);

    var keyReference = $"ca-{Guid.NewGuid():N}";
    // The provider may return a reference different from the one requested; only the returned
    // value is used for signing and stored on the record.
    var generatedKeyReference = await _keyStorage.GenerateKeyAsync(request.KeyAlgorithm, keyReference, ct);
    var kp = await _keyStorage.LoadPublicKeyAsync(generatedKeyReference, ct);

    // Backdate NotBefore a few minutes so a freshly-issued cert is immediately
    // valid against peers whose clocks lag this CA.
    var now = DateTime.UtcNow;
    var notBefore = now.AddMinutes(-5);
    // The validity span is counted from the backdated start, so a 10-year root ends five minutes
    // short of ten years from now.
    var notAfter = notBefore.AddYears(request.ValidityYears);
    var serial = GenerateSerialNumber();
    var caId = Guid.NewGuid();
    var crlPath = CrlPathFor(caId);
    var deltaCrlPath = DeltaCrlPathFor(caId);
    var ocspPath = OcspPathFor(caId);

    var certGen = new X509V3CertificateGenerator();
    certGen.SetSerialNumber(serial);
    certGen.SetIssuerDN(new X509Name(subjectDn));
    certGen.SetSubjectDN(new X509Name(subjectDn));
    certGen.SetNotBefore(notBefore);
    certGen.SetNotAfter(notAfter);
    certGen.SetPublicKey(kp);

    // Marked critical with cA=true and no path length limit.
    certGen.AddExtension(X509Extensions.BasicConstraints, true,
        new BasicConstraints(true));
    certGen.AddExtension(X509Extensions.KeyUsage, true,
        new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.KeyCertSign | KeyUsage.CrlSign));
    certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
        new SubjectKeyIdentifierStructure(kp));
    // The base URL is resolved here for embedding, but the record stores the raw request value, so
    // later renewals and issuance resolve it again the same way.
    var baseUrl = ResolveRevocationBaseUrl(request.BaseUrl);
    certGen.AddExtension(X509Extensions.CrlDistributionPoints, false,
        new CrlDistPoint(new[]
        {
            new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, $"{baseUrl}{crlPath}"))),
                null, null)
        }));
    certGen.AddExtension(X509Extensions.AuthorityInfoAccess, false,
        new AuthorityInformationAccess(new AccessDescription(
            AccessDescription.IdADOcsp,
            new GeneralName(GeneralName.UniformResourceIdentifier, $"{baseUrl}{ocspPath}"))));

    // Self-signed: the new key signs its own certificate.
    var cert = await SignCertificateAsync(certGen, generatedKeyReference, ct);
    var certPem = CertToPem(cert);
    var thumbprint = ComputeThumbprint(cert);

    var ca = new CertificateAuthority
    {
      Id = caId,
      Name = request.CommonName,
      SubjectDn = subjectDn,
      CertificatePem = certPem,
      KeyReference = generatedKeyReference,
      KeyStorageProvider = request.KeyStorageProvider,
      KeyAlgorithm = request.KeyAlgorithm,
      BaseUrl = request.BaseUrl,
      CrlPath = crlPath,
      DeltaCrlPath = deltaCrlPath,
      OcspPath = ocspPath,
      SerialNumber = serial.ToString(16).ToUpperInvariant(),
      Thumbprint = thumbprint,
      NotBefore = notBefore,
      NotAfter = notAfter
    };

    // Persisted first so that a trust store failure leaves a saved CA rather than an installed
    // certificate with no record.
    await _caRepository.SaveAsync(ca, ct);

    // Install the freshly-issued root into the local trust store.
    _trustStore.Install(certPem, isRoot: true);

    _logger.LogInformation("CA initialised. Thumbprint: {Thumbprint}", thumbprint);
    return ca;
  }

  /// <inheritdoc/>
  public async Task<CertificateAuthority> InitialiseIntermediateAsync(
      CaInitRequest request,
      CertificateAuthority parentCa,
      CancellationToken ct = default)
  {
    // Like InitialiseAsync, but the new certificate is signed with the parent's key, names the
    // parent as issuer and carries its authority key identifier, while the record stores the
    // intermediate's own freshly generated key reference.
    _logger.LogInformation(
        "Initialising intermediate CA: {Name} under {Parent}",
        request.CommonName, parentCa.Name);

    var subjectDn = BuildSubjectDn(request.CommonName, request.Organization,
        request.OrganizationalUnit, request.Country, request.State, request.Locality);

    var keyReference = $"ca-{Guid.NewGuid():N}";
    var generatedKeyReference = await _keyStorage.GenerateKeyAsync(request.KeyAlgorithm, keyReference, ct);
    var kp = await _keyStorage.LoadPublicKeyAsync(generatedKeyReference, ct);

    var now = DateTime.UtcNow;
    // Backdate so the new intermediate is valid immediately against any peer
    // whose clock lags by up to a few minutes.
    var notBefore = now.AddMinutes(-5);
    var notAfter = notBefore.AddYears(request.ValidityYears);
    var serial = GenerateSerialNumber();
    var caId = Guid.NewGuid();
    var crlPath = CrlPathFor(caId);
    var deltaCrlPath = DeltaCrlPathFor(caId);
    var ocspPath = OcspPathFor(caId);

    var certGen = new X509V3CertificateGenerator();
    certGen.SetSerialNumber(serial);
    certGen.SetIssuerDN(new X509Name(parentCa.SubjectDn));
    certGen.SetSubjectDN(new X509Name(subjectDn));
    certGen.SetNotBefore(notBefore);
    certGen.SetNotAfter(notAfter);
    certGen.SetPublicKey(kp);

    certGen.AddExtension(X509Extensions.BasicConstraints, true,
        new BasicConstraints(true));
    certGen.AddExtension(X509Extensions.KeyUsage, true,
        new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.KeyCertSign | KeyUsage.CrlSign));
    certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
        new SubjectKeyIdentifierStructure(kp));
    certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
        new AuthorityKeyIdentifierStructure(ReadCertificate(parentCa.CertificatePem)));
    var baseUrl = ResolveRevocationBaseUrl(request.BaseUrl);
    // CRL DP / AIA point at the PARENT's published endpoints — that's who
    // signs this intermediate's revocation and OCSP responses.
    certGen.AddExtension(X509Extensions.CrlDistributionPoints, false,
        new CrlDistPoint(new[]
        {
            new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, $"{baseUrl}{CrlPathFor(parentCa.Id)}"))),
                null, null)
        }));
    certGen.AddExtension(X509Extensions.AuthorityInfoAccess, false,
        new AuthorityInformationAccess(new AccessDescription(
            AccessDescription.IdADOcsp,
            new GeneralName(GeneralName.UniformResourceIdentifier, $"{baseUrl}{OcspPathFor(parentCa.Id)}"))));

    // Signing uses the parent's key reference; the generated reference is kept only on the new
    // record.
    var cert = await SignCertificateAsync(certGen, parentCa.KeyReference, ct);
    var certPem = CertToPem(cert);
    var thumbprint = ComputeThumbprint(cert);

    var intermediaryCa = new CertificateAuthority
    {
      Id = caId,
      Name = request.CommonName,
      CaType = CaType.Intermediate,
      ParentCaId = parentCa.Id,
      SubjectDn = subjectDn,
      CertificatePem = certPem,
      KeyReference = generatedKeyReference,
      KeyStorageProvider = request.KeyStorageProvider,
      KeyAlgorithm = request.KeyAlgorithm,
      BaseUrl = request.BaseUrl,
      CrlPath = crlPath,
      DeltaCrlPath = deltaCrlPath,
      OcspPath = ocspPath,
      SerialNumber = serial.ToString(16).ToUpperInvariant(),
      Thumbprint = thumbprint,
      NotBefore = notBefore,
      NotAfter = notAfter
    };

    await _caRepository.SaveAsync(intermediaryCa, ct);
    // Installed as a non-root, unlike InitialiseAsync.
    _trustStore.Install(certPem, isRoot: false);

    _logger.LogInformation("Intermediate CA initialised. Thumbprint: {Thumbprint}", thumbprint);
    return intermediaryCa;
  }

  /// <inheritdoc/>
  public async Task<CertificateAuthority> GetActiveCaAsync(CancellationToken ct = default)
  {
    // A missing active CA is turned into CaOperationException so callers never get null.
    return await _caRepository.GetActiveAsync(ct)
        ?? throw new CaOperationException("No active Certificate Authority found. Create a Certificate Authority under Certificate Authorities before issuing certificates.");
  }

  // ─── CA renewal ─────────────────────────────────────────────────────────

  /// <inheritdoc/>
  public async Task<CertificateAuthority> RenewSelfSignedCaSameKeyAsync(
      CertificateAuthority ca,
      int validityYears,
      CancellationToken ct = default)
  {
    // Any CA with a parent is refused, because only a root can re-sign itself.
    if (ca.ParentCaId is not null)
    {
      throw new CaOperationException("Same-key renewal is only supported for self-signed root CAs.");
    }

    if (validityYears <= 0)
    {
      throw new CaOperationException("Validity years must be positive.");
    }

    _logger.LogInformation(
        "Renewing (same-key) self-signed CA '{Name}' ({Id}) for {Years}y",
        ca.Name, ca.Id, validityYears);

    // The existing public key is reused, so the subject key identifier is unchanged and issued
    // certificates keep matching through their authority key identifier.
    var kp = await _keyStorage.LoadPublicKeyAsync(ca.KeyReference, ct);

    var now = DateTime.UtcNow;
    var notBefore = now.AddMinutes(-5);
    var notAfter = notBefore.AddYears(validityYears);
    var serial = GenerateSerialNumber();

    // Intentional: SubjectDn is reused unchanged for Subject (= self-signed Issuer).
    // We preserve the same public key and the same CRL/OCSP paths, and we re-sign
    // with the existing private key — meaning every cert already issued from this
    // CA continues to chain to the new root.
    var certGen = new X509V3CertificateGenerator();
    certGen.SetSerialNumber(serial);
    certGen.SetIssuerDN(new X509Name(ca.SubjectDn));
    certGen.SetSubjectDN(new X509Name(ca.SubjectDn));
    certGen.SetNotBefore(notBefore);
    certGen.SetNotAfter(notAfter);
    certGen.SetPublicKey(kp);

    certGen.AddExtension(X509Extensions.BasicConstraints, true,
        new BasicConstraints(true));
    certGen.AddExtension(X509Extensions.KeyUsage, true,
        new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.KeyCertSign | KeyUsage.CrlSign));
    certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
        new SubjectKeyIdentifierStructure(kp));
    var baseUrl = ResolveRevocationBaseUrl(ca.BaseUrl);
    certGen.AddExtension(X509Extensions.CrlDistributionPoints, false,
        new CrlDistPoint(new[]
        {
            new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, $"{baseUrl}{ca.CrlPath}"))),
                null, null)
        }));
    certGen.AddExtension(X509Extensions.AuthorityInfoAccess, false,
        new AuthorityInformationAccess(new AccessDescription(
            AccessDescription.IdADOcsp,
            new GeneralName(GeneralName.UniformResourceIdentifier, $"{baseUrl}{ca.OcspPath}"))));

    var cert = await SignCertificateAsync(certGen, ca.KeyReference, ct);

    // The record is changed in place and returned; id, key reference, CRL counters and paths stay
    // as they were.
    ca.CertificatePem = CertToPem(cert);
    ca.SerialNumber = serial.ToString(16).ToUpperInvariant();
    ca.Thumbprint = ComputeThumbprint(cert);
    ca.NotBefore = notBefore;
    ca.NotAfter = notAfter;

    await _caRepository.UpdateAsync(ca, ct);

    _logger.LogInformation(
        "CA '{Name}' renewed (same key). New NotAfter={NotAfter:o}, Thumbprint={Thumb}",
        ca.Name, ca.NotAfter, ca.Thumbprint);

    return ca;
  }

  // ─── SCEP RA-certificate rotation ────────────────────────────────────────

  /// <inheritdoc/>
  public async Task<CertificateAuthority> RotateScepRaCertAsync(
      CertificateAuthority ca,
      CancellationToken ct = default)
  {
    // Discard the persisted RA cert pair so GetOrProvisionScepRaCertAsync mints a
    // fresh one — same CA key, new RA key reference, fresh serial. The old RA key
    // is deleted through the key storage provider; the CA private key
    // (ca.KeyReference) is left untouched.
    if (!string.IsNullOrWhiteSpace(ca.ScepRaKeyReference))
    {
      // A failed delete is logged and ignored, so rotation goes ahead even when the old key cannot
      // be removed.
      try
      {
        await _keyStorage.DeleteKeyAsync(ca.ScepRaKeyReference, ct);
      }
      catch (Exception ex)
      {
        _logger.LogWarning(
            ex,
            "Failed to delete old SCEP RA key {Ref} for CA {Id}; continuing.",
            ca.ScepRaKeyReference, ca.Id);
      }
    }

    // Both fields must be cleared, since GetOrProvisionScepRaCertAsync reuses the stored pair
    // whenever both are non-blank. Saving before provisioning means a failure in between leaves
    // the CA with no RA pair, and the next SCEP call then mints one.
    ca.ScepRaCertPem = null;
    ca.ScepRaKeyReference = null;
    await _caRepository.UpdateAsync(ca, ct);

    var caCert = ReadCertificate(ca.CertificatePem);
    // The provisioner writes the new pair onto the same ca instance and saves it, so the returned
    // object already carries the new RA data.
    await GetOrProvisionScepRaCertAsync(ca, caCert, ct);

    _logger.LogInformation(
        "Rotated SCEP RA cert for CA '{Name}' ({Id})",
        ca.Name, ca.Id);

    return ca;
  }

  // ─── CSR processing ──────────────────────────────────────────────────────

  /// <inheritdoc/>
  public ParsedCsr ParseCsr(string csrPem)
  {
    try
    {
      var pkcs10 = ReadPkcs10(csrPem);
      // Strict verification runs first; only if it fails is the signature checked again over the
      // raw received bytes with the algorithm stated in the request.
      if (!pkcs10.Verify() && !VerifyCsrSignatureAsReceived(csrPem, pkcs10))
      {
        // Flagged as an invalid request so callers can tell a bad client submission from a
        // server-side failure.
        throw new CaOperationException("CSR signature verification failed.") { IsInvalidRequest = true };
      }

      var info = pkcs10.GetCertificationRequestInfo();
      // The subject string is taken exactly as BouncyCastle renders it and may later become the
      // issued subject unchanged.
      var subjectDn = info.Subject.ToString();
      var publicKey = pkcs10.GetPublicKey();
      var (algo, keySize) = GetKeyAlgorithmAndSize(publicKey);
      var sans = ExtractSansFromCsr(pkcs10);

      // EKU OIDs requested through the CSR's extensionRequest attribute; empty
      // when the requester asks for none.
      var ekuOids = ExtractEkuOidsFromCsr(pkcs10);

      return new ParsedCsr
      {
        SubjectDn = subjectDn,
        Algorithm = algo,
        KeySizeBits = keySize,
        SubjectAlternativeNames = sans,
        RequestedExtendedKeyUsageOids = ekuOids,
        SignatureValid = true
      };
    }
    catch (CaOperationException)
    {
      // Keeps the signature-failure message and a non-CSR PEM from ReadPkcs10 as they are;
      // anything else is wrapped as an invalid PKCS#10 request.
      throw;
    }
    catch (Exception ex)
    {
      throw new CaOperationException("The request is not a valid PKCS#10 certificate signing request.", ex) { IsInvalidRequest = true };
    }
  }

  /// <inheritdoc/>
  public void ValidateCsrAgainstTemplate(ParsedCsr csr, CertificateTemplate template)
  {
    // Every violation is collected first and all are thrown together in one
    // CsrValidationException, so a caller sees the full list at once.
    var violations = new List<string>();

    // Key size check
    var effectiveKeySize = csr.Algorithm switch
    {
      KeyAlgorithm.EcdsaP256 => 3072, // P-256 ≈ 128-bit ≈ RSA-3072
      KeyAlgorithm.EcdsaP384 => 7680, // P-384 ≈ 192-bit ≈ RSA-7680 (conceptually)
      _ => csr.KeySizeBits
    };

    if (effectiveKeySize < template.MinimumKeySizeBits)
    {
      violations.Add(
          csr.Algorithm is KeyAlgorithm.EcdsaP256 or KeyAlgorithm.EcdsaP384
              ? $"Key size {csr.Algorithm} (~{effectiveKeySize}-bit RSA-equivalent strength) is below the " +
                $"minimum {template.MinimumKeySizeBits} for this template."
              : $"Key size {csr.KeySizeBits} bits is below the minimum {template.MinimumKeySizeBits} for this template.");
    }

    // SAN type check
    foreach (var san in csr.SubjectAlternativeNames)
    {
      // Each SAN type must appear in the template's allowed list; an empty list rejects every SAN
      // the CSR carries.
      if (!template.AllowedSanTypes.Contains(san.Type))
      {
        violations.Add($"SAN type {san.Type} is not permitted by template '{template.Name}'.");
      }
    }

    if (violations.Count > 0)
    {
      throw new CsrValidationException(violations);
    }
  }

  // ─── Certificate issuance ────────────────────────────────────────────────

  /// <inheritdoc/>
  public async Task<CertificateIssuanceResult> IssueAsync(
      CertificateIssuanceRequest request, CancellationToken ct = default)
  {
    // Pick the issuing CA: explicit override wins, otherwise the active CA.
    CertificateAuthority ca;
    // An explicitly chosen CA must exist and be active; otherwise the repository's active CA is
    // used.
    if (request.IssuingCaId is Guid issuingCaId)
    {
      ca = await _caRepository.GetByIdAsync(issuingCaId, ct)
          ?? throw new CaOperationException($"Issuing CA {issuingCaId} not found.");
      if (!ca.IsActive)
      {
        throw new CaOperationException($"Issuing CA '{ca.Name}' is not active.");
      }
    }
    else
    {
      ca = await GetActiveCaAsync(ct);
    }

    // The internal Agent Identity CA is off-limits for certificate issuance
    // unless the caller explicitly allows it.
    if (ca.IsAgentIdentityCa && !request.AllowAgentIdentityCa)
    {
      throw new CaOperationException(
          $"CA '{ca.Name}' is the internal Agent Identity CA and cannot be used for certificate issuance. " +
          "It signs agent transport identities only.");
    }
    var template = await _templateRepository.GetByIdAsync(request.TemplateId, ct)
        ?? throw new CaOperationException($"Template {request.TemplateId} not found.");

    // Parsing verifies the signature and validation applies the template before any subject or SAN
    // is derived from the request.
    var csr = ParseCsr(request.CsrPem);
    ValidateCsrAgainstTemplate(csr, template);

    // Subject DN: explicit override, directory identity, or template mapping.
    var subjectDn = DeriveSubjectDn(request, template, csr);

    // DN whose CN becomes the fallback DNS SAN when no SAN survives the merge.
    var sanFallbackDn = request.NamesFromDirectory
        ? (string.IsNullOrWhiteSpace(request.DirectoryDnsHostName) ? null : $"CN={Esc(request.DirectoryDnsHostName)}")
        : ReplacesSubjectWithProvisionedUpn(request) ? csr.SubjectDn : subjectDn;

    var now = DateTime.UtcNow;
    // Backdate the issued cert's NotBefore so it is valid immediately for peers
    // whose clocks lag this CA slightly.
    var notBefore = now.AddMinutes(-5);
    // A per-request override in days beats the template's validity, still counted from the
    // backdated start.
    var notAfter = notBefore.AddDays(request.ValidityDaysOverride ?? template.ValidityDays);
    var serialNumber = GenerateSerialNumber();

    // Build certificate from CSR
    var pkcs10 = ReadPkcs10(request.CsrPem);
    var subjectKey = pkcs10.GetPublicKey();

    var certGen = new X509V3CertificateGenerator();
    certGen.SetSerialNumber(serialNumber);
    certGen.SetIssuerDN(new X509Name(ca.SubjectDn));
    certGen.SetSubjectDN(new X509Name(subjectDn));
    certGen.SetNotBefore(notBefore);
    certGen.SetNotAfter(notAfter);
    certGen.SetPublicKey(subjectKey);

    // Basic constraints
    certGen.AddExtension(X509Extensions.BasicConstraints, true,
        new BasicConstraints(false));

    // Key usage
    if (template.KeyUsage != Models.KeyUsageFlags.None)
    {
      certGen.AddExtension(X509Extensions.KeyUsage, true,
          new KeyUsage(MapKeyUsage(template.KeyUsage)));
    }

    // Extended key usage
    if (template.ExtendedKeyUsageOids.Count > 0)
    {
      // The EKU list comes from the template alone; the EKU OIDs parsed out of the CSR play no
      // part in what is written here.
      var ekuOids = template.ExtendedKeyUsageOids
          .Select(oid => DerObjectIdentifier.GetInstance(new DerObjectIdentifier(oid)))
          .ToArray();
      certGen.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(ekuOids));
    }

    // SAN extension
    // Reject any requester-asserted SID mapping BEFORE it is copied onto the certificate.
    RejectSmuggledSidSan(csr.SubjectAlternativeNames);
    RejectSmuggledSidSan(request.AdditionalSans);

    var sans = MergeSans(csr.SubjectAlternativeNames, request.AdditionalSans, template, sanFallbackDn);
    // A directory UPN is appended after merging, unless an equal UPN, compared case-insensitively,
    // already exists; it bypasses the template's SAN type filter.
    if (!string.IsNullOrWhiteSpace(request.AdUserPrincipalName)
        && !sans.Any(s => s.Type == SanType.Upn
            && string.Equals(s.Value, request.AdUserPrincipalName, StringComparison.OrdinalIgnoreCase)))
    {
      sans.Add(new SubjectAlternativeName
      {
        Type = SanType.Upn,
        Value = request.AdUserPrincipalName
      });
    }

    // No SAN extension is added when the merge and fallback leave the list empty.
    if (sans.Count > 0)
    {
      certGen.AddExtension(X509Extensions.SubjectAlternativeName, false, BuildSanExtension(sans));
    }

    // Authority Key Identifier (references CA's subject key)
    var caCert = ReadCertificate(ca.CertificatePem);
    certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
        new AuthorityKeyIdentifierStructure(caCert));

    // Subject Key Identifier
    certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
        new SubjectKeyIdentifierStructure(ReadPkcs10(request.CsrPem).GetPublicKey()));

    // The CA's own per-CA paths are used, so certificates issued by an intermediate point at that
    // intermediate's CRL and OCSP endpoints.
    var crlBaseUrl = ResolveRevocationBaseUrl(ca.BaseUrl);

    // CRL Distribution Point
    certGen.AddExtension(X509Extensions.CrlDistributionPoints, false,
        new CrlDistPoint(new[]
        {
            new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, $"{crlBaseUrl}{ca.CrlPath}"))),
                null, null)
        }));

    // Authority Information Access / OCSP responder.
    certGen.AddExtension(X509Extensions.AuthorityInfoAccess, false,
        new AuthorityInformationAccess(new AccessDescription(
            AccessDescription.IdADOcsp,
            new GeneralName(GeneralName.UniformResourceIdentifier, $"{crlBaseUrl}{ca.OcspPath}"))));

    // Directory SID security extension (OID 1.3.6.1.4.1.311.25.2), emitted only
    // when the caller supplies a SID resolved from the directory.
    if (!string.IsNullOrWhiteSpace(request.AdSecurityIdentifier))
    {
      // The SID comes only from the request's directory field, never from a SAN; see
      // RejectSmuggledSidSan.
      certGen.AddExtension(OidAdSidSecurityExtension, false,
          BuildAdSidExtension(request.AdSecurityIdentifier));
    }

    // Custom extensions from template
    foreach (var ext in template.CustomExtensions)
    {
      // The stored value must be base64 of a complete DER object; bad base64 raises
      // FormatException and bad DER a parse error, both before signing.
      certGen.AddExtension(
          new DerObjectIdentifier(ext.Oid),
          ext.IsCritical,
          Asn1Object.FromByteArray(Convert.FromBase64String(ext.ValueBase64)));
    }

    var issuedCert = await SignCertificateAsync(certGen, ca.KeyReference, ct);

    var certPem = CertToPem(issuedCert);
    var thumbprint = ComputeThumbprint(issuedCert);
    var serialHex = serialNumber.ToString(16).ToUpperInvariant();

    // The saved SAN list is the merged one written into the certificate, not the raw CSR list.
    var record = new IssuedCertificate
    {
      CertificateAuthorityId = ca.Id,
      TemplateId = template.Id,
      SerialNumber = serialHex,
      Thumbprint = thumbprint,
      SubjectDn = subjectDn,
      CertificatePem = certPem,
      NotBefore = notBefore,
      NotAfter = notAfter,
      Status = CertificateStatus.Active,
      IssuedVia = request.Protocol,
      KeyAlgorithm = csr.Algorithm,
      KeySizeBits = csr.KeySizeBits,
      DeviceId = request.DeviceId,
      SubjectAlternativeNames = sans,
      EnrollmentMetadataJson = System.Text.Json.JsonSerializer.Serialize(request.Metadata)
    };

    // Well-known metadata keys are copied onto dedicated record fields for searching; other keys
    // live only in the serialized JSON.
    if (request.Metadata.TryGetValue("upn", out var upn))
    {
      record.UserPrincipalName = upn;
    }

    if (request.Metadata.TryGetValue("fqdn", out var fqdn))
    {
      record.MachineFqdn = fqdn;
    }

    if (!string.IsNullOrWhiteSpace(request.AdSecurityIdentifier))
    {
      record.AdSecurityIdentifier = request.AdSecurityIdentifier;
    }

    // The record is saved before the chain is built, so a failure there still leaves the
    // certificate on record.
    await _certRepository.SaveAsync(record, ct);

    _logger.LogInformation(
        "Issued certificate serial={Serial} thumbprint={Thumbprint} template={Template}",
        serialHex, thumbprint, template.Name);

    return new CertificateIssuanceResult
    {
      Certificate = record,
      ChainPem = await BuildChainPemForCaAsync(certPem, ca, ct),
      Thumbprint = thumbprint,
      SerialNumber = serialHex,
      ExpiresAt = notAfter
    };
  }

  /// <inheritdoc/>
  public async Task<(CertificateIssuanceResult Result, string PrivateKeyPem)> GenerateAndIssueAsync(
      Guid templateId,
      string subjectDn,
      List<SubjectAlternativeName>? sans,
      Dictionary<string, string> metadata,
      Guid? issuingCaId = null,
      CancellationToken ct = default,
      bool allowAgentIdentityCa = false)
  {
    // Load the template to get its key algorithm
    var template = await _templateRepository.GetByIdAsync(templateId, ct)
        ?? throw new CaOperationException($"Template {templateId} not found.");

    // Generate a fresh key pair
    var (privateKey, publicKey) = GenerateKeyPair(template.KeyAlgorithm);

    // Build a CSR internally using the generated keypair
    var csrPem = BuildCsr(subjectDn, sans, privateKey, publicKey);

    // Serialise the private key to PEM for the caller
    var privateKeyPem = ExportPrivateKeyPem(privateKey);

    // Delegate to the standard issuance path — same policy, template validation, audit trail
    var result = await IssueAsync(new CertificateIssuanceRequest
    {
      CsrPem = csrPem,
      TemplateId = templateId,
      AdditionalSans = sans,
      Metadata = metadata,
      SubjectDnOverride = subjectDn,
      IssuingCaId = issuingCaId,
      AllowAgentIdentityCa = allowAgentIdentityCa
    }, ct);

    return (result, privateKeyPem);
  }

  /// <inheritdoc/>
  public async Task<string> BuildCsrAsync(
      string keyReference,
      string subjectDn,
      List<SubjectAlternativeName>? sans,
      CancellationToken ct = default)
  {
    // Used for keys held in storage: the public key and the private PEM are loaded separately and
    // the CSR is signed locally.
    var publicKey = await _keyStorage.LoadPublicKeyAsync(keyReference, ct);
    AsymmetricKeyParameter privateKey;
    using (var reader = new StringReader(await _keyStorage.ExportPrivateKeyPemAsync(keyReference, ct)))
    {
      var pemObject = new PemReader(reader).ReadObject();
      privateKey = pemObject switch
      {
        AsymmetricCipherKeyPair keyPair => keyPair.Private,
        AsymmetricKeyParameter key => key,
        _ => throw new CaOperationException($"Unexpected PEM object type '{pemObject?.GetType().Name}' for key ref '{keyReference}'.")
      };
    }

    return BuildCsr(subjectDn, sans, privateKey, publicKey);
  }

  // ─── CRL operations ──────────────────────────────────────────────────────

  /// <inheritdoc/>
  public async Task<CrlResult> GenerateFullCrlAsync(CancellationToken ct = default)
  {
    var ca = await GetActiveCaAsync(ct);
    return await GenerateFullCrlForCaAsync(ca, ct);
  }

  /// <inheritdoc/>
  public async Task<CrlResult> GenerateDeltaCrlAsync(CancellationToken ct = default)
  {
    var ca = await GetActiveCaAsync(ct);
    return await GenerateDeltaCrlForCaAsync(ca, ct);
  }

  /// <inheritdoc/>
  public async Task<CrlResult> GenerateFullCrlAsync(Guid caId, CancellationToken ct = default)
  {
    var ca = await GetCaByIdAsync(caId, ct);
    return await GenerateFullCrlForCaAsync(ca, ct);
  }

  /// <inheritdoc/>
  public async Task<CrlResult> GenerateDeltaCrlAsync(Guid caId, CancellationToken ct = default)
  {
    var ca = await GetCaByIdAsync(caId, ct);
    return await GenerateDeltaCrlForCaAsync(ca, ct);
  }

  private async Task<CrlResult> GenerateFullCrlForCaAsync(CertificateAuthority ca, CancellationToken ct)
  {
    var revokedCerts = await _certRepository.GetAllRevokedAsync(ca.Id, ct);
    var crl = BuildCrl(ca, revokedCerts, isDelta: false);

    // The counter advances only after BuildCrl has used number + 1, so the stored value always
    // equals the number of the last full CRL issued. With CrlNumber 4 the new list is numbered 5
    // and 5 is stored.
    ca.CrlNumber = Math.Max(ca.CrlNumber, ca.DeltaCrlNumber) + 1;
    ca.LastCrlGeneratedAt = DateTime.UtcNow;
    await _caRepository.UpdateAsync(ca, ct);

    return crl;
  }

  private async Task<CrlResult> GenerateDeltaCrlForCaAsync(CertificateAuthority ca, CancellationToken ct)
  {
    // A delta CRL carries the entries that changed since the last full CRL was
    // generated (or all of them if no full CRL has been generated yet).
    var since = ca.LastCrlGeneratedAt ?? DateTime.MinValue;
    var revokedSince = await _certRepository.GetRevokedSinceAsync(ca.Id, since, ct);
    var removedFromCrl = await _certRepository.GetRemovedFromCrlSinceAsync(ca.Id, since, ct);
    var crl = BuildCrl(ca, revokedSince, isDelta: true, removedFromCrl);

    // Same pattern as the full CRL: the delta number stored equals the last delta issued.
    ca.DeltaCrlNumber = Math.Max(ca.CrlNumber, ca.DeltaCrlNumber) + 1;
    ca.LastDeltaCrlGeneratedAt = DateTime.UtcNow;
    await _caRepository.UpdateAsync(ca, ct);

    return crl;
  }

  private async Task<CertificateAuthority> GetCaByIdAsync(Guid caId, CancellationToken ct)
  {
    // Throws rather than returning null, so the CRL and OCSP paths that take an id never see a
    // missing CA.
    return await _caRepository.GetByIdAsync(caId, ct)
        ?? throw new CaOperationException($"Certificate Authority {caId} not found.");
  }

  private CrlResult BuildCrl(CertificateAuthority ca, IEnumerable<IssuedCertificate> revokedCerts, bool isDelta, IEnumerable<IssuedCertificate>? removedFromCrl = null)
  {
    var caCert = ReadCertificate(ca.CertificatePem);

    var now = DateTime.UtcNow;
    // Lifetimes come from per-CA hour settings; a delta CRL normally uses a shorter window.
    var nextUpdate = isDelta
        ? now.AddHours(ca.DeltaCrlValidityHours)
        : now.AddHours(ca.CrlValidityHours);

    // The caller increments the stored counter afterwards, so the two must stay in this order or
    // numbers repeat.
    var crlNumber = Math.Max(ca.CrlNumber, ca.DeltaCrlNumber) + 1;

    var crlGen = new X509V2CrlGenerator();
    crlGen.SetIssuerDN(caCert.SubjectDN);
    crlGen.SetThisUpdate(now);
    crlGen.SetNextUpdate(nextUpdate);
    crlGen.AddExtension(X509Extensions.CrlNumber, false,
        new CrlNumber(BigInteger.ValueOf(crlNumber)));

    if (isDelta)
    {
      // Points at the last full CRL: with CrlNumber 5 and DeltaCrlNumber 2, this delta is numbered
      // 6 and names base CRL 5.
      crlGen.AddExtension(X509Extensions.DeltaCrlIndicator, true,
          new CrlNumber(BigInteger.ValueOf(ca.CrlNumber)));
    }

    // Add revoked entries
    foreach (var cert in revokedCerts)
    {
      // Records without a revocation time are skipped rather than given an invented date.
      if (cert.RevokedAt is null)
      {
        continue;
      }

      // The serial is parsed back from the stored hex; a missing reason becomes the enum's default
      // value.
      crlGen.AddCrlEntry(
          new BigInteger(cert.SerialNumber, 16),
          cert.RevokedAt.Value,
          MapRevocationReason(cert.RevocationReason.GetValueOrDefault()));
    }

    // On a delta CRL, also emit removeFromCrl entries for certificates that were
    // un-revoked after a prior CRL had been issued.
    if (isDelta && removedFromCrl is not null)
    {
      foreach (var cert in removedFromCrl)
      {
        // Un-revoked certificates are listed with the removeFromCRL reason and the generation time
        // as their date.
        crlGen.AddCrlEntry(
            new BigInteger(cert.SerialNumber, 16),
            now,
            MapRevocationReason(RevocationReason.RemoveFromCrl));
      }
    }

    // The signature algorithm follows the CA's recorded key algorithm, so that record must match
    // the actual stored key.
    var der = SignCrlSync(crlGen, ca.KeyReference, GetSignatureAlgorithmName(ca.KeyAlgorithm)).GetEncoded();

    return new CrlResult
    {
      DerEncoded = der,
      PemEncoded = DerToPem(der, "X509 CRL"),
      ThisUpdate = now,
      NextUpdate = nextUpdate,
      CrlNumber = crlNumber,
      IsDelta = isDelta
    };
  }

  // ─── OCSP ────────────────────────────────────────────────────────────────

  /// <inheritdoc/>
  public async Task<byte[]> ProcessOcspRequestAsync(byte[] derEncodedRequest, CancellationToken ct = default)
  {
    var ca = await GetActiveCaAsync(ct);
    return await ProcessOcspRequestForCaAsync(ca, derEncodedRequest, ct);
  }

  /// <inheritdoc/>
  public async Task<byte[]> ProcessOcspRequestAsync(
      Guid caId, byte[] derEncodedRequest, CancellationToken ct = default)
  {
    var ca = await GetCaByIdAsync(caId, ct);
    return await ProcessOcspRequestForCaAsync(ca, derEncodedRequest, ct);
  }

  private async Task<byte[]> ProcessOcspRequestForCaAsync(
      CertificateAuthority ca, byte[] derEncodedRequest, CancellationToken ct)
  {
    OcspReq ocspReq;
    try
    {
      // Any parse failure yields a MalformedRequest response, never an exception to the caller.
      ocspReq = new OcspReq(derEncodedRequest);
    }
    catch
    {
      // Return malformed request response
      return new OCSPRespGenerator().Generate(
          OcspResponseStatus.MalformedRequest, null).GetEncoded();
    }

    var caCert = ReadCertificate(ca.CertificatePem);
    // The responder is named by the OCSP signing certificate's subject when one is configured,
    // otherwise by the CA certificate's subject.
    var responderId = new RespID(ca.OcspSigningCertPem is not null
        ? ReadCertificate(ca.OcspSigningCertPem).SubjectDN
        : caCert.SubjectDN);
    var basicRespGen = new BasicOcspRespGenerator(responderId);

    foreach (var single in ocspReq.GetRequestList())
    {
      var certId = single.GetCertID();
      // Same uppercase, no-leading-zero hex format the issuance path stores, so the lookup matches
      // by string.
      var serialHex = certId.SerialNumber.ToString(16).ToUpperInvariant();

      var issuedCert = await _certRepository.GetBySerialAsync(serialHex, ct);

      if (issuedCert is null)
      {
        basicRespGen.AddResponse(certId, new UnknownStatus());
        continue;
      }

      // Suspended certificates are reported as revoked; a missing revocation time is given as the
      // current time.
      if (issuedCert.Status is CertificateStatus.Revoked or CertificateStatus.Suspended)
      {
        basicRespGen.AddResponse(certId, new RevokedStatus(
            issuedCert.RevokedAt ?? DateTime.UtcNow,
            MapRevocationReason(issuedCert.RevocationReason.GetValueOrDefault())));
      }
      else
      {
        // Anything neither revoked nor suspended, expired included, answers good.
        basicRespGen.AddResponse(certId, Org.BouncyCastle.Ocsp.CertificateStatus.Good);
      }
    }

    // A dedicated OCSP key is used when configured, with its certificate attached; otherwise the
    // CA key signs and the CA certificate is sent. The algorithm name still comes from the CA's
    // key algorithm, so both keys must be of the same kind.
    var sigKeyRef = ca.OcspSigningKeyReference ?? ca.KeyReference;
    var chain = ca.OcspSigningCertPem is not null
        ? new[] { ReadCertificate(ca.OcspSigningCertPem) }
        : new[] { caCert };

    var basicResp = SignOcspResponseSync(basicRespGen, sigKeyRef, GetSignatureAlgorithmName(ca.KeyAlgorithm), chain);

    return new OCSPRespGenerator().Generate(
        OcspResponseStatus.Successful, basicResp).GetEncoded();
  }

  /// <inheritdoc/>
  public async Task<byte[]> DecryptScepEnvelopeAsync(
    CertificateAuthority ca, byte[] envelopedDataDer, CancellationToken ct = default)
  {
    CmsEnvelopedData enveloped;
    try
    {
      // Only the CMS structure is checked here; whether it can be decrypted is decided per
      // recipient below.
      enveloped = new CmsEnvelopedData(envelopedDataDer);
    }
    catch (Exception ex)
    {
      throw new CaOperationException("SCEP payload is not valid CMS EnvelopedData.", ex);
    }

    // Try the dedicated RA key first (the cert we advertise via GetCACert),
    // then fall back to the CA key, since some clients encrypt the request to
    // the CA certificate instead of the RA certificate.
    var candidateKeys = new List<AsymmetricKeyParameter>();
    if (!string.IsNullOrWhiteSpace(ca.ScepRaKeyReference))
    {
      candidateKeys.Add(await LoadPrivateKeyAsync(ca.ScepRaKeyReference, ct));
    }
    candidateKeys.Add(await LoadPrivateKeyAsync(ca.KeyReference, ct));

    // Every recipient is tried with every candidate key, RA first, and the first successful
    // decryption is returned; errors for single pairs are swallowed.
    foreach (var recipient in enveloped.GetRecipientInfos().GetRecipients())
    {
      foreach (var key in candidateKeys)
      {
        try
        {
          return recipient.GetContent(key);
        }
        catch
        {
          // try next candidate key
        }
      }
    }

    throw new CaOperationException("No SCEP EnvelopedData recipient could be decrypted with the RA or CA private key.");
  }

  /// <summary>
  /// OtherName type id written into and expected for UPN SANs.
  /// </summary>
  private static readonly string OidUpn = "1.3.6.1.4.1.311.20.2.3";

  /// <summary>AD SID security extension OID 1.3.6.1.4.1.311.25.2 (Microsoft security extension).</summary>
  internal static readonly DerObjectIdentifier OidAdSidSecurityExtension = new("1.3.6.1.4.1.311.25.2");
  private static readonly DerObjectIdentifier OidAdSidObjectSid = new("1.3.6.1.4.1.311.25.2.1");

  /// <summary>
  /// SCEP signed-attribute identifiers, named by their fields; they are used only to build CertRep
  /// replies.
  /// </summary>
  private static readonly DerObjectIdentifier OidScepMessageType = new("2.16.840.1.113733.1.9.2");
  private static readonly DerObjectIdentifier OidScepPkiStatus = new("2.16.840.1.113733.1.9.3");
  private static readonly DerObjectIdentifier OidScepSenderNonce = new("2.16.840.1.113733.1.9.5");
  private static readonly DerObjectIdentifier OidScepRecipientNonce = new("2.16.840.1.113733.1.9.6");
  private static readonly DerObjectIdentifier OidScepTransactionId = new("2.16.840.1.113733.1.9.7");

  /// <summary>
  /// Builds the AD SID extension value (OID 1.3.6.1.4.1.311.25.2): a SEQUENCE holding a [0] IMPLICIT
  /// element whose content is the objectSid OID 1.3.6.1.4.1.311.25.2.1 followed by a [0] EXPLICIT
  /// OCTET STRING with the SID's ASCII representation.
  /// </summary>
  internal static Asn1Encodable BuildAdSidExtension(string sid)
  {
    // A null, empty or whitespace SID throws ArgumentException before any encoding.
    ArgumentException.ThrowIfNullOrWhiteSpace(sid);
    var inner = new DerSequence(
        OidAdSidObjectSid,
        new DerTaggedObject(true, 0, new DerOctetString(Encoding.ASCII.GetBytes(sid))));
    // The outer [0] tag is implicit, so the inner sequence's own tag is replaced by the context
    // tag.
    return new DerSequence(new DerTaggedObject(false, 0, inner));
  }

  /// <inheritdoc/>
  public async Task<byte[]> BuildScepSuccessResponseAsync(
      CertificateAuthority ca,
      string csrPem,
      string issuedCertPem,
      byte[]? enrolleeCertDer,
      ScepResponseContext context,
      CancellationToken ct = default)
  {
    // Build the full chain PEM for the issued certificate and parse each certificate.
    var chainPem = await BuildChainPemAsync(issuedCertPem, ct);
    // The chain is found by matching the issued certificate's issuer DN against stored CAs, and if
    // none matches it holds only the issued certificate.
    var chainCertificates = SplitPemChain(chainPem)
        .Select(ReadCertificate)
        .ToList();

    // Guards an empty parse so the response always carries at least the issued certificate.
    if (chainCertificates.Count == 0)
    {
      chainCertificates.Add(ReadCertificate(issuedCertPem));
    }

    byte[]? encryptedCertsOnlyPayload = null;
    // Without the enrollee's certificate there is no key to encrypt to, so the signed reply
    // carries an empty payload.
    if (enrolleeCertDer is not null && enrolleeCertDer.Length > 0)
    {
      // The chain is wrapped as a certs-only structure, then encrypted to the enrollee
      // certificate's key.
      var certsOnly = BuildDegenerateCertsOnlyPkcs7(chainCertificates, derEncoding: true);

      var enrolleeCert = new X509CertificateParser().ReadCertificate(enrolleeCertDer);
      var enveloper = new CmsEnvelopedDataGenerator();
      enveloper.AddKeyTransRecipient(enrolleeCert);
      // Use DES-EDE3-CBC for compatibility with SCEP clients.
      encryptedCertsOnlyPayload = enveloper
          .Generate(new CmsProcessableByteArray(certsOnly), CmsEnvelopedGenerator.DesEde3Cbc)
          .GetEncoded();
    }

    return await BuildCmsSignedDataAsync(
        ca,
        chainCertificates,
        pkiStatus: ScepPkiStatusSuccess,
        context: context,
        signedContent: encryptedCertsOnlyPayload,
        ct: ct);
  }

  /// <inheritdoc/>
  public async Task<byte[]> BuildScepPendingResponseAsync(
      CertificateAuthority ca,
      ScepResponseContext context,
      CancellationToken ct = default)
  {
    // Pending replies carry no certificates and no payload; the RA and CA certificates are still
    // added by BuildCmsSignedDataAsync.
    return await BuildCmsSignedDataAsync(
        ca,
        new List<X509Certificate>(),
        pkiStatus: ScepPkiStatusPending,
        context: context,
        signedContent: null,
        ct: ct);
  }

  /// <summary>
  /// Returns the dedicated SCEP RA cert/key pair for <paramref name="ca"/>, generating
  /// and persisting one on first call. The RA cert is signed by the CA key but has its own
  /// Subject Key Identifier and private key reference. Encrypted SCEP payloads are
  /// addressed to the RA cert and signed responses (CertRep) are produced with the RA key,
  /// so the CA key is not used for routine protocol operations.
  /// </summary>
  private async Task<X509Certificate> GetOrProvisionScepRaCertAsync(
      CertificateAuthority ca, X509Certificate caCert, CancellationToken ct)
  {
    // Both fields must be non-blank for reuse; if either is missing a new pair is minted and both
    // are overwritten.
    if (!string.IsNullOrWhiteSpace(ca.ScepRaCertPem)
        && !string.IsNullOrWhiteSpace(ca.ScepRaKeyReference))
    {
      return ReadCertificate(ca.ScepRaCertPem!);
    }

    var raKeyReference = $"scep-ra-{Guid.NewGuid():N}";
    // The RA key uses the CA's algorithm, so an EC CA gets an EC RA key.
    var generatedRaKeyReference = await _keyStorage.GenerateKeyAsync(ca.KeyAlgorithm, raKeyReference, ct);
    var raKeyPair = await _keyStorage.LoadPublicKeyAsync(generatedRaKeyReference, ct);

    var raGen = new X509V3CertificateGenerator();
    raGen.SetSerialNumber(GenerateSerialNumber());
    raGen.SetIssuerDN(caCert.SubjectDN);
    // The subject is the CA subject with a leading CN added, so it always differs from the CA's
    // own DN.
    raGen.SetSubjectDN(new X509Name($"CN=SCEP RA, {caCert.SubjectDN}"));
    raGen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
    // A fixed ten-year span is counted from now, independent of the CA's own NotAfter.
    raGen.SetNotAfter(DateTime.UtcNow.AddYears(10));
    raGen.SetPublicKey(raKeyPair);

    raGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
    // Key Encipherment + Data Encipherment for decrypting SCEP payloads;
    // Digital Signature so the RA key can sign CertRep responses.
    raGen.AddExtension(X509Extensions.KeyUsage, true,
        new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment | KeyUsage.DigitalSignature));
    raGen.AddExtension(X509Extensions.ExtendedKeyUsage, false,
        new ExtendedKeyUsage(new[]
        {
            DerObjectIdentifier.GetInstance(new DerObjectIdentifier("1.3.6.1.5.5.7.3.28")) // id-kp-cmcRA
        }));
    raGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
        new AuthorityKeyIdentifierStructure(caCert));
    raGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
        new SubjectKeyIdentifierStructure(raKeyPair));

    // The CA's CRL distribution point is copied as-is, so the RA certificate is checked against
    // the same list as the CA.
    var caCdpExtension = caCert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
    if (caCdpExtension is not null)
    {
      raGen.AddExtension(X509Extensions.CrlDistributionPoints, false,
          CrlDistPoint.GetInstance(Asn1Object.FromByteArray(caCdpExtension.GetOctets())));
    }

    // Signed by the CA key; the RA key itself signs only CMS replies.
    var raCert = await SignCertificateAsync(raGen, ca.KeyReference, ct);

    // Saved on the same instance the caller holds, which BuildCmsSignedDataAsync relies on when it
    // reads ScepRaKeyReference right after this call.
    ca.ScepRaKeyReference = generatedRaKeyReference;
    ca.ScepRaCertPem = CertToPem(raCert);
    await _caRepository.UpdateAsync(ca, ct);

    _logger.LogInformation(
        "Provisioned dedicated SCEP RA cert for CA '{CaName}' ({CaId}); RA key ref {KeyRef}",
        ca.Name, ca.Id, generatedRaKeyReference);

    return raCert;
  }

  /// <inheritdoc/>
  public async Task<byte[]> BuildScepCaCertsPkcs7Async(CertificateAuthority ca, CancellationToken ct = default)
  {
    var caCert = ReadCertificate(ca.CertificatePem);
    // Provisions the RA pair on first use as a side effect of a GetCACert-style request.
    var raCert = await GetOrProvisionScepRaCertAsync(ca, caCert, ct);

    // Walk the CA chain from the issuing CA up to the root, guarding against
    // cycles and overly long chains.
    var chainCerts = new List<X509Certificate>();
    var current = ca;
    var guard = 0;
    var seen = new HashSet<Guid>();

    // The walk stops at a root, a parent missing from the repository, a CA seen before (a cycle)
    // or after 16 steps.
    while (current is not null && guard++ < 16 && seen.Add(current.Id))
    {
      if (!string.IsNullOrWhiteSpace(current.CertificatePem))
      {
        foreach (var pem in SplitPemChain(current.CertificatePem))
        {
          chainCerts.Add(ReadCertificate(pem));
        }
      }

      if (current.ParentCaId is not Guid parentId)
      {
        break;
      }

      current = await _caRepository.GetByIdAsync(parentId, ct);
    }

    // The RA certificate goes first, then the chain from issuing CA to root.
    var combined = new List<X509Certificate> { raCert };
    combined.AddRange(chainCerts);
    // Matching uses subject DN plus serial; the CA certificate is added only if the chain walk did
    // not already include it.
    if (!combined.Any(c =>
        c.SubjectDN.Equivalent(caCert.SubjectDN) &&
        c.SerialNumber.Equals(caCert.SerialNumber)))
    {
      combined.Add(caCert);
    }

    return BuildDegenerateCertsOnlyPkcs7(combined, derEncoding: true);
  }

  /// <inheritdoc/>
  public async Task<byte[]> BuildEstCaCertsPkcs7Async(CertificateAuthority ca, CancellationToken ct = default)
  {
    // Collect certificates (issuing CA -> intermediate(s) -> root).
    var certs = new List<X509Certificate>();
    var current = ca;
    var guard = 0;
    var seen = new HashSet<Guid>();

    // Same bounded walk as for SCEP, but without an RA certificate; a CA whose stored PEM is blank
    // adds nothing yet its parents are still followed.
    while (current is not null && guard++ < 16 && seen.Add(current.Id))
    {
      if (!string.IsNullOrWhiteSpace(current.CertificatePem))
      {
        foreach (var pem in SplitPemChain(current.CertificatePem))
        {
          certs.Add(ReadCertificate(pem));
        }
      }

      if (current.ParentCaId is not Guid parentId)
      {
        break;
      }

      current = await _caRepository.GetByIdAsync(parentId, ct);
    }

    return BuildDegenerateCertsOnlyPkcs7(certs, derEncoding: true);
  }

  /// <inheritdoc/>
  public async Task<byte[]> BuildEstEnrollResponsePkcs7Async(
      CertificateAuthority ca,
      string issuedCertPem,
      CancellationToken ct = default)
  {
    // Synchronous work behind an async signature; only the issued certificate is returned, with no
    // chain.
    await Task.CompletedTask;
    var cert = ReadCertificate(issuedCertPem);
    return BuildDegenerateCertsOnlyPkcs7(new[] { cert }, derEncoding: true);
  }

  private async Task<byte[]> BuildCmsSignedDataAsync(
      CertificateAuthority ca,
      List<X509Certificate> certs,
      string pkiStatus,
      ScepResponseContext context,
      byte[]? signedContent,
      CancellationToken ct)
  {
    var caCert = ReadCertificate(ca.CertificatePem);
    // CertRep responses are signed with the dedicated SCEP RA key, never the CA key.
    var raCert = await GetOrProvisionScepRaCertAsync(ca, caCert, ct);
    // The key reference is non-null here because the provisioning call above either found both RA
    // fields set or has just set them.
    var raPrivateKey = await LoadPrivateKeyAsync(ca.ScepRaKeyReference!, ct);

    var signedAttributes = new Asn1EncodableVector();

    // messageType = CertRep ('3', printable)
    signedAttributes.Add(new Attribute(
        OidScepMessageType,
        new DerSet(new DerPrintableString(ScepMessageTypeCertRep))));

    // pkiStatus
    signedAttributes.Add(new Attribute(
        OidScepPkiStatus,
        new DerSet(new DerPrintableString(pkiStatus))));

    // transactionID — echo the client's, or generate one if absent.
    var responseTransactionId = string.IsNullOrEmpty(context.TransactionId)
        ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
        : context.TransactionId;
    signedAttributes.Add(new Attribute(
        OidScepTransactionId,
        new DerSet(new DerPrintableString(responseTransactionId))));

    // contentType and messageDigest are added by DefaultSignedAttributeTableGenerator.

    // senderNonce (16 random bytes)
    signedAttributes.Add(new Attribute(
        OidScepSenderNonce,
        new DerSet(new DerOctetString(RandomNumberGenerator.GetBytes(16)))));

    // recipientNonce (echo client's senderNonce per spec)
    if (context.SenderNonce is not null && context.SenderNonce.Length > 0)
    {
      signedAttributes.Add(new Attribute(
          OidScepRecipientNonce,
          new DerSet(new DerOctetString(context.SenderNonce))));
    }

    var generator = new CmsSignedDataGenerator();
    generator.AddSignerInfoGenerator(
        new SignerInfoGeneratorBuilder()
            .WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(
                new AttributeTable(signedAttributes)))
            .Build(
                new Asn1SignatureFactory(GetSignatureAlgorithmName(raPrivateKey), raPrivateKey, _secureRandom),
                raCert));

    // Certificate store must include the given chain, the RA cert and the CA cert.
    var caChainCerts = new List<X509Certificate>(certs);
    // Duplicates are judged by subject DN plus serial so the RA and CA certificates appear only
    // once however the chain was built.
    if (!caChainCerts.Any(c =>
        c.SubjectDN.Equivalent(raCert.SubjectDN) &&
        c.SerialNumber.Equals(raCert.SerialNumber)))
    {
      caChainCerts.Add(raCert);
    }
    if (!caChainCerts.Any(c =>
        c.SubjectDN.Equivalent(caCert.SubjectDN) &&
        c.SerialNumber.Equals(caCert.SerialNumber)))
    {
      caChainCerts.Add(caCert);
    }
    generator.AddCertificates(CollectionUtilities.CreateStore(caChainCerts));

    // Encapsulate the (possibly empty) payload as id-data.
    var content = new CmsProcessableByteArray(signedContent ?? Array.Empty<byte>());
    // The payload, empty for pending replies, is carried inside the signed data rather than
    // detached.
    var cms = generator.Generate(content, encapsulate: true);

    return cms.GetEncoded();
  }

  private static byte[] BuildDegenerateCertsOnlyPkcs7(
      IEnumerable<X509Certificate> certs,
      bool derEncoding = false)
  {
    // Degenerate certs-only SignedData: no signers and empty, detached content.
    var generator = new CmsSignedDataGenerator();
    // No signer is added, so the result is a signature-less certificate bag.
    generator.AddCertificates(CollectionUtilities.CreateStore(certs.ToList()));

    var cms = generator.Generate(
        new CmsProcessableByteArray(Array.Empty<byte>()),
        encapsulate: false);

    // Every caller in this class requests DER.
    return derEncoding ? cms.GetEncoded("DER") : cms.GetEncoded();
  }

  /// <summary>
  /// Joins a revocation base URL and path; null when the path is empty.
  /// </summary>
  internal static string? JoinRevocationUrl(string b, string path)
  {
    // Plain concatenation: the base is expected without a trailing slash and the path with a
    // leading one, as ResolveRevocationBaseUrl and the *PathFor methods produce.
    if (!string.IsNullOrWhiteSpace(path))
    {
      return b + path;
    }
    return null;
  }

  /// <summary>
  /// Parses a PEM certificate into an <see cref="IssuedCertificate"/> record (not persisted).
  /// </summary>
  public IssuedCertificate ParseCertificate(string pem)
  {
    // Fills only the fields a certificate itself carries; CA, template and status are left at
    // defaults.
    var cert = ReadCertificate(pem);
    var (algo, keySize) = GetKeyAlgorithmAndSize(cert.GetPublicKey());

    return new IssuedCertificate
    {
      SerialNumber = cert.SerialNumber.ToString(16).ToUpperInvariant(),
      Thumbprint = ComputeThumbprint(cert),
      SubjectDn = cert.SubjectDN.ToString(),
      CertificatePem = pem,
      NotBefore = cert.NotBefore,
      NotAfter = cert.NotAfter,
      KeyAlgorithm = algo,
      KeySizeBits = keySize,
      SubjectAlternativeNames = ExtractSansFromCertificate(cert)
    };
  }

  private static List<SubjectAlternativeName> ExtractSansFromCertificate(X509Certificate cert)
  {
    var extVal = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
    if (extVal is null)
    {
      return new List<SubjectAlternativeName>();
    }

    // The extension value is an octet string wrapping the GeneralNames, so it is unwrapped before
    // parsing.
    var generalNames = BouncyCastleX509.GeneralNames.GetInstance(
        X509ExtensionUtilities.FromExtensionValue(extVal));

    return generalNames.GetNames().Select(GeneralNameToSan).ToList();
  }

  /// <summary>Builds an ordered chain PEM (leaf -> issuing CA -> parent CA...) for a leaf cert.</summary>
  public string BuildChainPem(string leafCertPem)
  {
    // Blocks the calling thread on the async version.
    return BuildChainPemAsync(leafCertPem, CancellationToken.None).GetAwaiter().GetResult();
  }

  /// <inheritdoc/>
  public async Task<string> BuildChainPemAsync(string leafCertPem, CancellationToken ct = default)
  {
    var leaf = ReadCertificate(leafCertPem);
    var issuerDn = leaf.IssuerDN.ToString();

    var allCas = await _caRepository.GetAllAsync(ct);
    // The issuer DN is matched against stored CA subjects regardless of attribute order; the first
    // match wins if several CAs share a DN.
    var issuingCa = allCas.FirstOrDefault(c =>
        X509NameEquivalent(c.SubjectDn, issuerDn));

    // The internal Agent Identity CA is not in the public CaRepository list, so fall back
    // to it for transport certs whose issuer is that internal CA.
    if (issuingCa is null)
    {
      var aic = await _caRepository.GetAgentIdentityCaAsync(ct);
      if (aic is not null && X509NameEquivalent(aic.SubjectDn, issuerDn))
      {
        issuingCa = aic;
      }
    }

    if (issuingCa is null)
    {
      // An unknown issuer returns the leaf alone, trimmed and ending in one newline.
      return leafCertPem.Trim() + "\n";
    }

    return await BuildChainPemForCaAsync(leafCertPem, issuingCa, ct);
  }

  private async Task<string> BuildChainPemForCaAsync(
      string leafCertPem, CertificateAuthority issuingCa, CancellationToken ct)
  {
    var sb = new StringBuilder();
    // The leaf comes first and each certificate is trimmed and followed by one newline, from the
    // issuing CA up to the root.
    sb.Append(leafCertPem.Trim()).Append('\n');

    var current = issuingCa;
    var guard = 0;
    var seen = new HashSet<Guid>();
    // The same 16-step, cycle-checked parent walk as the PKCS#7 builders.
    while (current is not null && guard++ < 16 && seen.Add(current.Id))
    {
      if (!string.IsNullOrWhiteSpace(current.CertificatePem))
      {
        foreach (var pem in SplitPemChain(current.CertificatePem))
        {
          sb.Append(pem.Trim()).Append('\n');
        }
      }

      if (current.ParentCaId is not Guid parentId)
      {
        break;
      }

      current = await _caRepository.GetByIdAsync(parentId, ct);
    }

    return sb.ToString();
  }

  private static bool X509NameEquivalent(string a, string b)
  {
    try
    {
      var x = new X509Name(a);
      var y = new X509Name(b);
      // Order-insensitive, so "CN=a,O=b" matches "O=b,CN=a".
      return x.Equivalent(y, inOrder: false);
    }
    catch
    {
      // If either string fails to parse, a case-insensitive text comparison is used instead.
      return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <inheritdoc/>
  public byte[] ExportPfx(PfxExportRequest request)
  {
    var cert = ReadCertificate(request.CertificatePem);
    // Without a friendly name the subject DN is the alias.
    var friendlyName = request.FriendlyName ?? cert.SubjectDN.ToString();

    var chainCerts = new List<X509CertificateEntry> { new X509CertificateEntry(cert) };

    if (!string.IsNullOrWhiteSpace(request.ChainPem))
    {
      foreach (var p in SplitPemChain(request.ChainPem))
      {
        chainCerts.Add(new X509CertificateEntry(ReadCertificate(p)));
      }
    }

    AsymmetricKeyParameter? privateKey = null;
    // A null key gives a certificate-only container; a key PEM that cannot be read throws instead
    // of being skipped.
    if (request.PrivateKeyPem is not null)
    {
      using var keyReader = new StringReader(request.PrivateKeyPem);
      var pemObj = new PemReader(keyReader).ReadObject();
      privateKey = pemObj switch
      {
        AsymmetricCipherKeyPair kp => kp.Private,
        AsymmetricKeyParameter key => key,
        _ => throw new CaOperationException("Could not parse private key PEM.")
      };
    }

    var builder = new Pkcs12StoreBuilder();
    // Sets the encryption used for certificate bags in the container.
    builder.SetCertAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc);
    var store = builder.Build();

    if (privateKey is not null)
    {
      // With a key, leaf and chain form the key entry's chain under the friendly name.
      store.SetKeyEntry(
          friendlyName,
          new AsymmetricKeyEntry(privateKey),
          chainCerts.ToArray());
    }
    else
    {
      // Without a key, the leaf takes the friendly name and chain certificates are stored as
      // "chain-1", "chain-2" and so on.
      store.SetCertificateEntry(friendlyName, chainCerts[0]);
      for (int i = 1; i < chainCerts.Count; i++)
      {
        store.SetCertificateEntry($"chain-{i}", chainCerts[i]);
      }
    }

    using var ms = new MemoryStream();
    // A null password is written as an empty one.
    store.Save(ms, request.Password?.ToCharArray() ?? Array.Empty<char>(), _secureRandom);

    // Password-protected exports are re-protected via Pkcs12Protection; the
    // no-password container is returned as written.
    var raw = ms.ToArray();
    // Only password-protected output goes through Pkcs12Protection.Reprotect, given the same
    // password as both arguments.
    return string.IsNullOrEmpty(request.Password)
        ? raw
        : Pkcs12Protection.Reprotect(raw, request.Password, request.Password);
  }

  /// <inheritdoc/>
  public string DerToPem(byte[] der, string pemLabel = "CERTIFICATE")
  {
    var sb = new StringBuilder();
    sb.AppendLine($"-----BEGIN {pemLabel}-----");
    // InsertLineBreaks breaks the base64 into 76-character lines.
    sb.AppendLine(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
    sb.AppendLine($"-----END {pemLabel}-----");
    return sb.ToString();
  }

  /// <inheritdoc/>
  public byte[] PemToDer(string pem)
  {
    // Accepts certificate PEM only; any other PEM type throws CaOperationException.
    return ReadCertificate(pem).GetEncoded();
  }

  /// <inheritdoc/>
  public IReadOnlyList<string> ValidateChain(string certPem, string? chainPem = null)
  {
    // An empty list means the checks passed; parse errors become list entries rather than
    // exceptions.
    var errors = new List<string>();
    try
    {
      var cert = ReadCertificate(certPem);

      // Check expiry
      if (DateTime.UtcNow < cert.NotBefore)
      {
        errors.Add($"Certificate not yet valid (NotBefore: {cert.NotBefore:O}).");
      }
      if (DateTime.UtcNow > cert.NotAfter)
      {
        errors.Add($"Certificate has expired (NotAfter: {cert.NotAfter:O}).");
      }

      // Check issuer DN present in chain
      if (chainPem is not null)
      {
        var chainCerts = SplitPemChain(chainPem).Select(ReadCertificate).ToList();
        var issuerFound = chainCerts.Any(c =>
            c.SubjectDN.Equivalent(cert.IssuerDN));
        if (!issuerFound)
        {
          errors.Add("Issuer certificate not found in provided chain.");
        }
      }
    }
    catch (Exception ex)
    {
      errors.Add($"Certificate parsing error: {ex.Message}");
    }

    return errors;
  }

  // ─── Private helpers ──────────────────────────────────────────────────────

  private async Task<X509Certificate> SignCertificateAsync(
      X509V3CertificateGenerator gen,
      string keyReference,
      CancellationToken ct)
  {
    // The key is pulled from storage on every signature, and the algorithm is chosen from the
    // key's own type.
    var key = await LoadPrivateKeyAsync(keyReference, ct);
    var signer = new Asn1SignatureFactory(GetSignatureAlgorithmName(key), key, _secureRandom);
    return gen.Generate(signer);
  }

  private Org.BouncyCastle.X509.X509Crl SignCrlSync(
      X509V2CrlGenerator crlGen, string keyReference, string sigAlg)
  {
    // Blocks on the async key load and uses the algorithm name passed in rather than one taken
    // from the key.
    var key = LoadPrivateKeyAsync(keyReference).GetAwaiter().GetResult();
    var signer = new Asn1SignatureFactory(sigAlg, key, _secureRandom);
    return crlGen.Generate(signer);
  }

  private BasicOcspResp SignOcspResponseSync(
      BasicOcspRespGenerator gen,
      string keyReference,
      string sigAlg,
      X509Certificate[] chain)
  {
    // Like SignCrlSync; the response's production time is the current UTC time and the given chain
    // is attached.
    var key = LoadPrivateKeyAsync(keyReference).GetAwaiter().GetResult();
    return gen.Generate(new Asn1SignatureFactory(sigAlg, key, _secureRandom), chain, DateTime.UtcNow);
  }

  private async Task<AsymmetricKeyParameter> LoadPrivateKeyAsync(
      string keyReference, CancellationToken ct = default)
  {
    var pem = await _keyStorage.ExportPrivateKeyPemAsync(keyReference, ct);
    using var reader = new StringReader(pem);
    var pemReader = new PemReader(reader);
    var obj = pemReader.ReadObject();
    // Storage may return a key pair or a lone private key; any other PEM object throws.
    return obj switch
    {
      AsymmetricCipherKeyPair kp => kp.Private,
      AsymmetricKeyParameter key => key,
      _ => throw new CaOperationException("Unable to read private key for signing.")
    };
  }

  private static Pkcs10CertificationRequest ReadPkcs10(string csrPem)
  {
    using var reader = new StringReader(csrPem);
    var pemObj = new PemReader(reader).ReadObject();
    // Anything that is not a PKCS#10 request, including another PEM type, throws here.
    return pemObj as Pkcs10CertificationRequest
        ?? throw new CaOperationException("Input is not a valid PKCS#10 CSR.");
  }

  /// <summary>
  /// Verifies a CSR's self-signature against the signature algorithm exactly as it is encoded in the
  /// request, over the CertificationRequestInfo bytes as received. Used only as a fallback when
  /// BouncyCastle's strict PKCS#10 verification fails (e.g. an ECDSA CSR whose encoding the strict
  /// verifier rejects); a forged signature still fails here.
  /// </summary>
  private static bool VerifyCsrSignatureAsReceived(string csrPem, Pkcs10CertificationRequest pkcs10)
  {
    try
    {
      // Works on the raw received bytes rather than a re-encoding, so signed bytes match exactly
      // what the client signed.
      var der = DecodePemBodyToDer(csrPem);
      var (tbsOffset, tbsLength) = FirstInnerElementRange(der);

      var outer = Asn1Sequence.GetInstance(der);
      // The outer sequence holds the request info, algorithm identifier and signature bit string,
      // in that order.
      var sigAlg = AlgorithmIdentifier.GetInstance(outer[1]);
      var signatureBits = DerBitString.GetInstance(outer[2]).GetOctets();

      // The signer is found from the algorithm OID stated in the request, so the CSR decides the
      // hash and scheme.
      var verifier = SignerUtilities.GetSigner(sigAlg.Algorithm.Id);
      verifier.Init(false, pkcs10.GetPublicKey());
      verifier.BlockUpdate(der, tbsOffset, tbsLength);
      return verifier.VerifySignature(signatureBits);
    }
    catch
    {
      // Any parsing or signer lookup failure counts as an invalid signature.
      return false;
    }
  }

  private static byte[] DecodePemBodyToDer(string pem)
  {
    var sb = new StringBuilder();
    foreach (var raw in pem.Split('\n'))
    {
      // Trim also removes '\r', so CRLF PEM decodes the same as LF PEM.
      var line = raw.Trim();
      // Header, footer and blank lines are dropped; everything else is joined as base64.
      if (line.Length == 0 || line.StartsWith("-----", StringComparison.Ordinal))
      {
        continue;
      }

      sb.Append(line);
    }

    return Convert.FromBase64String(sb.ToString());
  }

  /// <summary>
  /// Locates the first element inside the outer SEQUENCE, which for a PKCS#10 CertificationRequest is the
  /// DER-encoded CertificationRequestInfo — the signed portion. Returns its offset (tag octet included)
  /// and its full encoded length, parsed from the tag/length octets directly.
  /// </summary>
  private static (int Offset, int Length) FirstInnerElementRange(byte[] der)
  {
    if (der.Length < 2 || der[0] != 0x30)
    {
      throw new InvalidOperationException("Not a DER SEQUENCE.");
    }

    // Skips the outer tag and length. For 30 82 01 2A 30 82 00 F0 ..., valueStart is 4; the inner length
    // read gives content start 8 and length 240, so the range is offset 4 with length 8 - 4 + 240
    // = 244.
    var valueStart = ReadDerLength(der, 1, out _);
    var tbsContentStart = ReadDerLength(der, valueStart + 1, out var tbsLength);
    var valueLength = tbsContentStart - valueStart + tbsLength;
    return (valueStart, valueLength);
  }

  /// <summary>Reads a DER length at <paramref name="pos"/>; returns the index of the first content octet and sets the length.</summary>
  private static int ReadDerLength(byte[] der, int pos, out int length)
  {
    var first = der[pos];
    // Short form: a first octet below 0x80 is the length itself.
    if ((first & 0x80) == 0)
    {
      length = first;
      return pos + 1;
    }

    var octets = first & 0x7F;
    // Long form: the low seven bits count the length octets, with 1 to 4 accepted, so 0x81 0x90
    // gives 144.
    if (octets == 0 || octets > 4)
    {
      throw new InvalidOperationException("Unsupported DER length encoding.");
    }

    length = 0;
    for (var i = 0; i < octets; i++)
    {
      length = (length << 8) | der[pos + 1 + i];
    }

    return pos + 1 + octets;
  }

  private string BuildCsr(string subjectDn, List<SubjectAlternativeName>? sans,
      AsymmetricKeyParameter privateKey, AsymmetricKeyParameter publicKey)
  {
    // BouncyCastle preserves the supplied SAN order on the wire (it just DER-encodes each GeneralName in turn).
    DerSet attrSet;
    // SANs go into a single extensionRequest attribute; with none the attribute set is empty.
    if (sans?.Count > 0)
    {
      var extGen = new X509ExtensionsGenerator();
      extGen.AddExtension(X509Extensions.SubjectAlternativeName, false, BuildSanExtension(sans));
      attrSet = new DerSet(new AttributePkcs(
          PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
          new DerSet(extGen.Generate())));
    }
    else
    {
      attrSet = new DerSet();
    }

    // Constructing the request signs it at once with an algorithm picked from the private key's
    // type.
    var generator = new Pkcs10CertificationRequest(
        new Asn1SignatureFactory(GetSignatureAlgorithmName(privateKey), privateKey, _secureRandom),
        new X509Name(subjectDn),
        publicKey,
        attrSet);

    using var stringWriter = new StringWriter();
    new PemWriter(stringWriter).WriteObject(generator);
    return stringWriter.ToString();
  }

  /// <summary>
  /// Split a PEM-chain string into individual PEM certificates.
  /// </summary>
  private static IEnumerable<string> SplitPemChain(string pem)
  {
    if (string.IsNullOrWhiteSpace(pem))
    {
      yield break;
    }

    // Only CERTIFICATE blocks are found; keys, CRLs and other PEM types in the text are skipped.
    const string beginLabel = "-----BEGIN CERTIFICATE-----";
    const string endLabel = "-----END CERTIFICATE-----";

    var offset = 0;
    while (true)
    {
      var start = pem.IndexOf(beginLabel, offset, StringComparison.Ordinal);
      if (start < 0)
      {
        yield break;
      }

      // An opening marker with no closing marker ends the scan, so a truncated last block is
      // dropped.
      var stop = pem.IndexOf(endLabel, start, StringComparison.Ordinal);
      if (stop < 0)
      {
        yield break;
      }

      stop += endLabel.Length;
      yield return pem[start..stop].Trim();

      // Scanning resumes after the closing marker, so text between blocks is ignored.
      offset = stop;
    }
  }

  private static List<SubjectAlternativeName> ExtractSansFromCsr(Pkcs10CertificationRequest csr)
  {
    var result = new List<SubjectAlternativeName>();
    var attrs = csr.GetCertificationRequestInfo().Attributes;
    if (attrs is null)
    {
      return result;
    }

    foreach (var attrObj in attrs)
    {
      var attr = AttributePkcs.GetInstance(attrObj);
      // Only extensionRequest attributes are read, and from each only its first value.
      if (!attr.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest))
      {
        continue;
      }

      var exts = X509Extensions.GetInstance(attr.AttrValues[0]);
      var sanExt = exts.GetExtension(X509Extensions.SubjectAlternativeName);
      if (sanExt is null)
      {
        continue;
      }

      // SANs from every extensionRequest attribute found are appended in encoded order with no
      // de-duplication.
      var generalNames = BouncyCastleX509.GeneralNames.GetInstance(sanExt.GetParsedValue());
      foreach (var gn in generalNames.GetNames())
      {
        result.Add(GeneralNameToSan(gn));
      }
    }

    return result;
  }

  /// <summary>
  /// Extracts the Extended Key Usage OIDs requested through a CSR's extensionRequest attribute.
  /// Returns an empty list when the requester asks for no EKU.
  /// </summary>
  private static List<string> ExtractEkuOidsFromCsr(Pkcs10CertificationRequest csr)
  {
    var oids = new List<string>();
    var attrs = csr.GetCertificationRequestInfo().Attributes;
    if (attrs is null)
    {
      return oids;
    }

    foreach (var attrObj in attrs)
    {
      var attr = AttributePkcs.GetInstance(attrObj);
      if (!attr.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest))
      {
        continue;
      }

      var exts = X509Extensions.GetInstance(attr.AttrValues[0]);
      var ekuExt = exts.GetExtension(X509Extensions.ExtendedKeyUsage);
      if (ekuExt is null)
      {
        continue;
      }

      var eku = ExtendedKeyUsage.GetInstance(ekuExt.GetParsedValue());
      // Every usage OID from every extensionRequest attribute is kept, duplicates included.
      foreach (DerObjectIdentifier oid in eku.GetAllUsages())
      {
        oids.Add(DerObjectIdentifier.GetInstance(oid).Id);
      }
    }

    return oids;
  }

  /// <summary>
  /// Any OtherName is read as a UPN whatever its type id; other tags not listed, such as a
  /// directory name, become a DNS-type entry holding the name's string form.
  /// </summary>
  private static SubjectAlternativeName GeneralNameToSan(GeneralName gn) => gn.TagNo switch
  {
    GeneralName.DnsName => new SubjectAlternativeName
    {
      Type = SanType.DnsName,
      Value = ((DerIA5String)gn.Name).GetString()
    },
    GeneralName.IPAddress => new SubjectAlternativeName
    {
      Type = SanType.IpAddress,
      Value = ParseIpBytes(DerOctetString.GetInstance(gn.Name).GetOctets())
    },
    GeneralName.UniformResourceIdentifier => new SubjectAlternativeName
    {
      Type = SanType.Uri,
      Value = ((DerIA5String)gn.Name).GetString()
    },
    GeneralName.Rfc822Name => new SubjectAlternativeName
    {
      Type = SanType.Rfc822Name,
      Value = ((DerIA5String)gn.Name).GetString()
    },
    GeneralName.OtherName => new SubjectAlternativeName
    {
      Type = SanType.Upn,
      Value = ExtractUpnFromOtherName(gn)
    },
    _ => new SubjectAlternativeName { Type = SanType.DnsName, Value = gn.Name.ToString()! }
  };

  private static string ParseIpBytes(byte[] b) =>
      b.Length == 4 ? string.Join(".", b) : string.Join(":", Enumerable.Range(0, b.Length / 2).Select(i => $"{b[i * 2]:X2}{b[i * 2 + 1]:X2}"));

  private static string ExtractUpnFromOtherName(GeneralName gn)
  {
    try
    {
      // OtherName SEQUENCE { OID, [0] EXPLICIT UTF8String }
      var taggedObj = (Asn1TaggedObject)((Asn1Sequence)gn.Name)[1];
      // The value must be explicitly tagged; any other shape returns an empty string instead of
      // throwing.
      return ((IAsn1String)taggedObj.GetExplicitBaseObject()).GetString();
    }
    catch
    {
      return string.Empty;
    }
  }

  private static GeneralNames BuildSanExtension(List<SubjectAlternativeName> sans)
  {
    // The IP text is parsed by GeneralName into octets, and unknown SAN types fall back to DNS
    // names.
    var names = sans.Select(san => san.Type switch
    {
      SanType.DnsName => new GeneralName(GeneralName.DnsName, san.Value),
      SanType.IpAddress => new GeneralName(GeneralName.IPAddress, san.Value),
      SanType.Uri => new GeneralName(GeneralName.UniformResourceIdentifier, san.Value),
      SanType.Rfc822Name => new GeneralName(GeneralName.Rfc822Name, san.Value),
      SanType.Upn => BuildUpnGeneralName(san.Value),
      _ => new GeneralName(GeneralName.DnsName, san.Value)
    }).ToArray();

    return new GeneralNames(names);
  }

  private static GeneralName BuildUpnGeneralName(string upn)
  {
    // OtherName: SEQUENCE { OID 1.3.6.1.4.1.311.20.2.3, [0] EXPLICIT UTF8String }
    var seq = new DerSequence(
        new DerObjectIdentifier(OidUpn),
        new DerTaggedObject(true, 0, new DerUtf8String(upn)));

    return new GeneralName(GeneralName.OtherName, seq);
  }

  private static List<SubjectAlternativeName> MergeSans(
    List<SubjectAlternativeName> fromCsr,
    List<SubjectAlternativeName>? additional,
    CertificateTemplate template,
    string? subjectDn)
  {
    var result = new List<SubjectAlternativeName>();
    // CSR SANs come first, then request SANs; an empty allowed-type list lets every type through,
    // and duplicates must match type and value exactly, with case significant.
    foreach (var san in fromCsr.Concat(additional ?? new()))
    {
      if (template.AllowedSanTypes.Count > 0 && !template.AllowedSanTypes.Contains(san.Type))
      {
        continue;
      }

      if (!result.Any(e => e.Type == san.Type && e.Value == san.Value))
      {
        result.Add(san);
      }
    }

    // With nothing left, the CN of the fallback DN becomes one DNS SAN; with no CN or a null DN
    // the list stays empty.
    if (result.Count == 0 && subjectDn is not null)
    {
      var cn = ExtractCnFromDn(subjectDn);
      if (!string.IsNullOrWhiteSpace(cn))
      {
        result.Add(new SubjectAlternativeName { Type = SanType.DnsName, Value = cn });
      }
    }

    return result;
  }

  /// <summary>
  /// Rejects any requester-asserted Active-Directory SID mapping — a SAN URI using the
  /// automatic-user-mapping scheme (<c>tag:microsoft.com,...:sid:</c>).
  ///
  /// A SID may only be embedded on the strength of an authoritative directory
  /// lookup, never because a requester asked for it. Only the SID scheme is refused; ordinary
  /// URI SANs are unaffected. Runs on SANs from both the CSR and the request so the mapping
  /// cannot be smuggled through either.
  /// </summary>
  internal static void RejectSmuggledSidSan(IEnumerable<SubjectAlternativeName>? sans)
  {
    // Throws on the first SID-bearing URI; other SAN types and ordinary URIs pass.
    foreach (var san in sans ?? [])
    {
      if (san.Type == SanType.Uri && san.Value is not null && IsMicrosoftSidMappingUri(san.Value))
      {
        throw new CsrValidationException([
          "A Subject Alternative Name asserting an Active Directory SID " +
          "('tag:microsoft.com,...:sid:...') is not permitted in a certificate request. TeldaBex binds " +
          "a certificate to a directory SID itself, only after an authoritative directory lookup (SCEP " +
          "AD-object provisioning) — the SID cannot be supplied by the requester."]);
      }
    }
  }

  /// <summary>True when <paramref name="value"/> is an Active-Directory automatic-user-mapping URI SAN (a SID).</summary>
  internal static bool IsMicrosoftSidMappingUri(string value)
  {
    // Leading spaces are ignored and both checks are case-insensitive.
    return value.AsSpan().Trim().StartsWith("tag:microsoft.com", StringComparison.OrdinalIgnoreCase)
        && value.Contains(":sid:", StringComparison.OrdinalIgnoreCase);
  }

  private static X509Certificate ReadCertificate(string pem)
  {
    using var reader = new StringReader(pem);
    // Only the first PEM object is read; a non-certificate or empty input throws
    // CaOperationException.
    return new PemReader(reader).ReadObject() as X509Certificate
        ?? throw new CaOperationException("Input is not a valid X.509 certificate.");
  }

  private static string CertToPem(X509Certificate cert)
  {
    using var sw = new StringWriter();
    new PemWriter(sw).WriteObject(cert);
    return sw.ToString();
  }

  /// <summary>
  /// Extract the CRL Distribution Point, derived delta CRL and OCSP URIs from a cert's extensions.
  /// Returns nulls for whatever the cert lacks or when it cannot be parsed, so callers can
  /// degrade gracefully.
  /// </summary>
  public static CaRevocationUrls ParseRevocationUrls(string certPem)
  {
    // Each value stays null when its extension is missing or the certificate cannot be read.
    string? crl = null;
    string? deltaCrl = null;
    string? ocsp = null;

    try
    {
      var cert = ReadCertificate(certPem);

      var cdpExt = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
      if (cdpExt is not null)
      {
        crl = ExtractFirstUri(CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(cdpExt)));
        // The delta CRL is issued alongside the full CRL at the matching /delta.crl path.
        deltaCrl = crl?.EndsWith("/full.crl", StringComparison.OrdinalIgnoreCase) == true
            ? crl[..^"/full.crl".Length] + "/delta.crl"
            : null;
      }

      var aiaExt = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
      if (aiaExt is not null)
      {
        var aia = AuthorityInformationAccess.GetInstance(
            X509ExtensionUtilities.FromExtensionValue(aiaExt));
        foreach (var ad in aia.GetAccessDescriptions())
        {
          // Only the first OCSP access description holding a URI is taken.
          if (ad.AccessMethod.Equals(AccessDescription.IdADOcsp) &&
              ad.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
          {
            ocsp = ((DerIA5String)ad.AccessLocation.Name!).GetString();
            break;
          }
        }
      }
    }
    catch
    {
      // Swallow — callers receive all-nulls and can decide whether to surface the gap.
    }

    return new CaRevocationUrls(crl, deltaCrl, ocsp);
  }

  /// <summary>
  /// Revocation URLs that every certificate issued by <paramref name="ca"/> carries in its
  /// CRL-DP / AIA extensions, derived from the CA's own paths and base URL (see
  /// <see cref="ResolveRevocationBaseUrl"/>) rather than from the CA certificate's own
  /// extensions (which for a subordinate CA point at its parent's endpoints).
  /// </summary>
  public static CaRevocationUrls GetIssuedCertRevocationUrls(CertificateAuthority ca)
  {
    // Paths that are blank on the record give null URLs instead of a bare base.
    var baseUrl = ResolveRevocationBaseUrl(ca.BaseUrl);
    return new CaRevocationUrls(
        JoinRevocationUrl(baseUrl, ca.CrlPath),
        JoinRevocationUrl(baseUrl, ca.DeltaCrlPath),
        JoinRevocationUrl(baseUrl, ca.OcspPath));
  }

  private static string? ExtractFirstUri(CrlDistPoint cdp)
  {
    // Only full-name distribution points are examined; the first URI among them wins.
    foreach (var dp in cdp.GetDistributionPoints())
    {
      var name = dp.DistributionPointName;
      if (name?.Type == DistributionPointName.FullName)
      {
        var gns = GeneralNames.GetInstance(name.Name);
        foreach (var gn in gns.GetNames())
        {
          if (gn.TagNo == GeneralName.UniformResourceIdentifier)
          {
            return ((DerIA5String)gn.Name!).GetString();
          }
        }
      }
    }
    return null;
  }

  private static string ExportPrivateKeyPem(AsymmetricKeyParameter key)
  {
    using var sw = new StringWriter();
    // Writes the key in PemWriter's default unencrypted form.
    new PemWriter(sw).WriteObject(key);
    return sw.ToString();
  }

  private static string ComputeThumbprint(X509Certificate cert)
  {
    var der = cert.GetEncoded();
    // The value is a SHA-256 digest of the DER encoding as 64 lowercase hex characters, and it
    // identifies certificates on the stored records.
    return Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();
  }

  private BigInteger GenerateSerialNumber()
  {
    var bytes = new byte[20];
    _secureRandom.NextBytes(bytes);
    // Clearing the top bit keeps the two's-complement value non-negative, so serials stay positive
    // and below 2^159.
    bytes[0] &= 0x7F; // ensure positive
    return new BigInteger(bytes);
  }

  private static string BuildSubjectDn(string cn, string? o, string? ou, string? c, string? st, string? l)
  {
    // Attribute order is CN, OU, O, L, ST, C; blank optional values are left out and each value is
    // escaped by Esc.
    var parts = new List<string> { $"CN={Esc(cn)}" };
    if (!string.IsNullOrWhiteSpace(ou))
    {
      parts.Add($"OU={Esc(ou)}");
    }

    if (!string.IsNullOrWhiteSpace(o))
    {
      parts.Add($"O={Esc(o)}");
    }

    if (!string.IsNullOrWhiteSpace(l))
    {
      parts.Add($"L={Esc(l)}");
    }

    if (!string.IsNullOrWhiteSpace(st))
    {
      parts.Add($"ST={Esc(st)}");
    }

    if (!string.IsNullOrWhiteSpace(c))
    {
      parts.Add($"C={Esc(c)}");
    }

    return string.Join(",", parts);
  }

  /// <summary>
  /// Escapes commas and equals signs only, so "a,b=c" becomes "a\,b\=c"; null becomes empty.
  /// </summary>
  private static string Esc(string v) => (v ?? string.Empty).Replace(",", "\\,").Replace("=", "\\=");

  private static (KeyAlgorithm, int) GetKeyAlgorithmAndSize(AsymmetricKeyParameter key)
  {
    return key switch
    {
      Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters rsa =>
          (rsa.Modulus.BitLength >= 4096 ? KeyAlgorithm.Rsa4096 : KeyAlgorithm.Rsa2048, rsa.Modulus.BitLength),
      Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters ec =>
          ec.Parameters.Curve.FieldSize > 256
              ? (KeyAlgorithm.EcdsaP384, 384)
              : (KeyAlgorithm.EcdsaP256, 256),
      _ => (KeyAlgorithm.Rsa2048, 0)
    };
  }

  private static string GetSignatureAlgorithmName(KeyAlgorithm algorithm) => algorithm switch
  {
    KeyAlgorithm.EcdsaP384 => "SHA384WithECDSA",
    KeyAlgorithm.EcdsaP256 => "SHA256WithECDSA",
    _ => "SHA256WithRSA"
  };

  private static string GetSignatureAlgorithmName(AsymmetricKeyParameter key)
  {
    if (key is not Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters ec)
    {
      // Anything that is not an EC private key is signed as RSA.
      return "SHA256WithRSA";
    }
    return ec.Parameters.Curve.FieldSize <= 256 ? "SHA256WithECDSA" : "SHA384WithECDSA";
  }

  private static string GetCmsDigestAlgorithmOid(AsymmetricKeyParameter key)
  {
    if (key is not Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters ec)
    {
      return "2.16.840.1.101.3.4.2.1";
    }
    if (ec.Parameters.Curve.FieldSize <= 256)
    {
      return "2.16.840.1.101.3.4.2.1";
    }
    return "2.16.840.1.101.3.4.2.2";
  }

  private static int MapKeyUsage(KeyUsageFlags f)
  {
    // Each template flag is copied to the matching X.509 bit one by one; no flags give 0.
    var retVal = 0;
    if (f.HasFlag(KeyUsageFlags.DigitalSignature))
    {
      retVal |= KeyUsage.DigitalSignature;
    }

    if (f.HasFlag(KeyUsageFlags.NonRepudiation))
    {
      retVal |= KeyUsage.NonRepudiation;
    }

    if (f.HasFlag(KeyUsageFlags.KeyEncipherment))
    {
      retVal |= KeyUsage.KeyEncipherment;
    }

    if (f.HasFlag(KeyUsageFlags.DataEncipherment))
    {
      retVal |= KeyUsage.DataEncipherment;
    }

    if (f.HasFlag(KeyUsageFlags.KeyAgreement))
    {
      retVal |= KeyUsage.KeyAgreement;
    }

    if (f.HasFlag(KeyUsageFlags.KeyCertSign))
    {
      retVal |= KeyUsage.KeyCertSign;
    }

    if (f.HasFlag(KeyUsageFlags.CrlSign))
    {
      retVal |= KeyUsage.CrlSign;
    }

    if (f.HasFlag(KeyUsageFlags.EncipherOnly))
    {
      retVal |= KeyUsage.EncipherOnly;
    }

    if (f.HasFlag(KeyUsageFlags.DecipherOnly))
    {
      retVal |= KeyUsage.DecipherOnly;
    }

    return retVal;
  }

  private static int MapRevocationReason(RevocationReason reason)
  {
    // The enum's numeric value is passed straight through as the CRL and OCSP reason code, so its
    // member values must stay aligned with those codes.
    return (int)reason;
  }

  private static string DeriveSubjectDn(CertificateIssuanceRequest req, CertificateTemplate t, ParsedCsr csr)
  {
    // An explicit caller-supplied DN always wins.
    if (!string.IsNullOrWhiteSpace(req.SubjectDnOverride))
    {
      return req.SubjectDnOverride;
    }

    // A directory-provisioned client supplies the authoritative account identity (UPN),
    // which replaces the CSR's self-asserted subject.
    if (ReplacesSubjectWithProvisionedUpn(req))
    {
      // The UPN is escaped so commas or equals signs in it cannot add RDNs.
      return $"CN={Esc(req.AdUserPrincipalName!)}";
    }

    // Directory-provisioned mode: the subject is the directory-resolved
    // DNS host name rather than whatever the CSR asserts.
    if (req.NamesFromDirectory && !string.IsNullOrWhiteSpace(req.DirectoryDnsHostName))
    {
      return $"CN={Esc(req.DirectoryDnsHostName)}";
    }

    string dn;
    switch (t.SubjectMapping)
    {
      case SubjectMappingMode.Upn:
      {
        // Falls back to the CSR subject when the metadata key is missing, and likewise for the
        // FQDN mode.
        dn = req.Metadata.TryGetValue("upn", out var upnVal)
            ? $"CN={Esc(upnVal)}"
            : csr.SubjectDn;
        break;
      }

      case SubjectMappingMode.Fqdn:
      {
        dn = req.Metadata.TryGetValue("fqdn", out var fqdnVal)
            ? $"CN={Esc(fqdnVal)}"
            : csr.SubjectDn;
        break;
      }

      case SubjectMappingMode.Custom:
      {
        dn = ApplyCustomMapping(t, req.Metadata, csr);
        break;
      }

      default:
      {
        dn = csr.SubjectDn;
        break;
      }
    }

    // A mapped DN that does not parse is cut down to its CN; if no CN can be read it is returned
    // unchanged.
    if (IsParseableDn(dn))
    {
      return dn;
    }

    var cn = ExtractCnFromDn(dn);
    if (!string.IsNullOrWhiteSpace(cn))
    {
      return $"CN={Esc(cn)}";
    }

    return dn;
  }

  /// <summary>
  /// True when the request carries a directory-resolved UPN (<c>AdUserPrincipalName</c>) that
  /// should replace the CSR subject. Callers that want to keep the requested subject set
  /// <c>PreserveRequestedSubject</c>.
  /// </summary>
  private static bool ReplacesSubjectWithProvisionedUpn(CertificateIssuanceRequest req) =>
      !string.IsNullOrWhiteSpace(req.AdUserPrincipalName) && !req.PreserveRequestedSubject;

  /// <summary>
  /// True when <paramref name="dn"/> parses as an X.509 name with at least one RDN attribute,
  /// so it can be used as the Subject as-is.
  /// </summary>
  private static bool IsParseableDn(string dn)
  {
    if (string.IsNullOrWhiteSpace(dn))
    {
      return false;
    }
    try
    {
      // Throws if any RDN is malformed or special characters weren't escaped.
      var x509 = new X509Name(dn);
      // A name with no attributes counts as unusable.
      return x509.GetOidList().Count > 0;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Pull the commonName value out of a DN string. Returns null when the DN cannot be
  /// parsed or has no CN attribute.
  /// </summary>
  private static string? ExtractCnFromDn(string dn)
  {
    try
    {
      var x509 = new X509Name(dn);
      IList<DerObjectIdentifier> oids = x509.GetOidList();
      IList<string> values = x509.GetValueList();
      for (int i = 0; i < oids.Count; i++)
      {
        if (oids[i].Equals(X509Name.CN))
        {
          // The first CN wins when several are present.
          return values[i]?.ToString();
        }
      }
    }
    catch
    {
      // Unparseable DN — best-effort miss; caller falls back to the raw input.
    }
    return null;
  }

  private static string ApplyCustomMapping(CertificateTemplate t, Dictionary<string, string> meta, ParsedCsr csr)
  {
    // Simple token replacement: {fieldName} -> meta value
    if (string.IsNullOrWhiteSpace(t.SubjectMappingExpression))
    {
      return csr.SubjectDn;
    }

    // The configured source field must exist in the metadata, though every metadata key is then
    // substituted; placeholders with no matching key stay as literal text.
    if (!meta.TryGetValue(t.SubjectMappingSourceField, out var srcVal))
    {
      return csr.SubjectDn;
    }

    var result = t.SubjectMappingExpression;
    foreach (var kvp in meta)
    {
      // Values are escaped: "CN={device},O=Lab" with device "pc,01" becomes "CN=pc\,01,O=Lab".
      result = result.Replace($"{{{kvp.Key}}}", Esc(kvp.Value));
    }

    return result;
  }

  private (AsymmetricKeyParameter Private, AsymmetricKeyParameter Public) GenerateKeyPair(KeyAlgorithm algorithm)
  {
    if (algorithm is KeyAlgorithm.Rsa2048 or KeyAlgorithm.Rsa4096)
    {
      // RSA uses public exponent 65537 and prime certainty 80; every other algorithm value goes
      // down the EC branch.
      var bits = algorithm == KeyAlgorithm.Rsa4096 ? 4096 : 2048;
      var gen = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
      gen.Init(new Org.BouncyCastle.Crypto.Parameters.RsaKeyGenerationParameters(
          Org.BouncyCastle.Math.BigInteger.ValueOf(65537), _secureRandom, bits, 80));
      var kp = gen.GenerateKeyPair();
      return (kp.Private, kp.Public);
    }
    else
    {
      // Only P-384 is chosen explicitly; every other non-RSA value gets P-256.
      var curveName = algorithm == KeyAlgorithm.EcdsaP384 ? "P-384" : "P-256";
      // The curve is passed by its OID; a name the table does not know throws
      // InvalidOperationException.
      var ecParams = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetOid(curveName)
          ?? throw new InvalidOperationException("Unknown curve: " + curveName);
      var gen = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator("ECDSA");
      gen.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(ecParams, _secureRandom));
      var kp = gen.GenerateKeyPair();
      return (kp.Private, kp.Public);
    }
  }
}
