/*
 * Serves the signed-in user's side of the certificate portal: listing their certificates and
 * enrollment requests, browsing and submitting to self-service templates, converting uploaded
 * certificate files, and generating, listing and discarding key-pair CSRs. Every handler
 * identifies the caller only through ctx.User.Identity.Name, so ownership checks and repository
 * filters depend on that name matching what was stored when the record was created. Submissions
 * are only saved as pending enrollment requests for later review, and EnrollAsync runs its
 * template checks in a fixed order before anything is persisted. Generated private keys leave this
 * code only in the form returned by IFieldEncryptor.Protect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Ad;
using Syvanex.TeldaBex.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;


namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    // =========================================================================
    // ME (signed-in user)
    // =========================================================================

    // GET: returns the current user's certificates (UPN match + approved enrollments)
    internal static async Task<IResult> GetMyCertificatesAsync(
        ICertificateRepository certRepo,
        IEnrollmentRequestRepository enrollRepo,
        HttpContext ctx,
        CancellationToken ct)
    {
        // A missing identity name becomes an empty string rather than "unknown", so the repository
        // lookups below run with an empty username instead of failing.
        var username = ctx.User.Identity?.Name ?? string.Empty;

        // Certificates whose UPN matches the signed-in identity, deduplicated by id.
        var byUpn = await certRepo.GetByUpnAsync(username, ct);

        // Keyed by certificate id so the TryAdd below silently keeps the first copy when a
        // certificate found through an enrollment already matched by UPN.
        var byId = byUpn.ToDictionary(c => c.Id);

        // Also include certificates from approved enrollment requests — approval pathway
        // records the serial on the request but may not set UPN on the certificate itself.
        var enrollments = await enrollRepo.GetByRequesterAsync(username, ct);
        foreach (var enrollment in enrollments)
        {
            // Requests that were never issued have no serial and contribute nothing; a serial with
            // no matching certificate is also skipped rather than reported.
            if (string.IsNullOrWhiteSpace(enrollment.IssuedCertificateSerial)) continue;
            var cert = await certRepo.GetBySerialAsync(enrollment.IssuedCertificateSerial, ct);
            if (cert is not null) byId.TryAdd(cert.Id, cert);
        }

        // The merged set is ordered newest-issued first across both sources, so a certificate
        // found only through an enrollment sorts among the UPN matches by its IssuedAt.
        return Results.Ok(byId.Values.OrderByDescending(c => c.IssuedAt).Select(MapCert).ToList());
    }

    // =========================================================================
    // MY ENROLLMENT REQUESTS
    // =========================================================================

    // GET: returns the current user's enrollment requests
    internal static async Task<IResult> GetMyEnrollmentRequestsAsync(
        IEnrollmentRequestRepository enrollRepo,
        HttpContext ctx,
        CancellationToken ct)
    {
        var username = ctx.User.Identity?.Name ?? string.Empty;
        var enrollments = await enrollRepo.GetByRequesterAsync(username, ct);

        // Template may be null here, in which case templateName is serialised as null rather than
        // causing an error.
        return Results.Ok(enrollments.Select(r => new
        {
            id = r.Id,
            status = r.Status.ToString(),
            templateName = r.Template?.Name,
            requestedAt = r.RequestedAt,
            reviewedAt = r.ReviewedAt,
            reviewComment = r.ReviewComment,
        }).ToList());
    }

    // =========================================================================
    // SELF-SERVICE CSR SUBMISSION
    // =========================================================================

    // Accepts a PKCS#10 CSR from the signed-in user and creates an enrollment request
    // through the standard approval pipeline.
    internal static async Task<IResult> SubmitMyCsrAsync(
        MyCsrRequest req,
        ICertificateRepository certRepo,
        IEnrollmentRequestRepository enrollRepo,
        ISystemSettingsRepository settingsRepo,
        HttpContext ctx,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.CsrPem))
            return Results.Problem("CSR is required.", statusCode: 400);

        // Only checks for the PEM armour markers; the CSR body itself is not parsed by this
        // handler, so any text containing both substrings is accepted and stored.
        if (!req.CsrPem.Contains("-----BEGIN") || !req.CsrPem.Contains("REQUEST-----"))
            return Results.Problem("CsrPem does not appear to be a valid PEM CSR.", statusCode: 400);

        // Unlike the read endpoints, which fall back to an empty string, submissions fall back to
        // "unknown" as the requester name.
        var username = ctx.User.Identity?.Name ?? "unknown";

        var enrollment = new EnrollmentRequest
        {
            CsrPem = req.CsrPem.Trim(),
            Protocol = EnrollmentProtocol.Manual,
            Status = EnrollmentRequestStatus.Pending,
            RequestedBy = username,
            MetadataJson = req.Notes is null ? null : JsonSerializer.Serialize(new { notes = req.Notes }),
        };

        await enrollRepo.SaveAsync(enrollment, ct);
        // The request is saved without a TemplateId, unlike the template-based EnrollAsync path.
        return Results.Ok(new { id = enrollment.Id, status = enrollment.Status.ToString(), requestedAt = enrollment.RequestedAt, message = "Your CSR has been submitted and is awaiting approval." });
    }

    // =========================================================================
    // ENROLLMENT (signed-in user)
    // =========================================================================

    // Templates published for self-service browsing.
    internal static async Task<IResult> GetSelfServiceTemplatesAsync(
        ITemplateRepository repo,
        CancellationToken ct)
    {
        var active = await repo.GetActiveAsync(ct);
        // Templates flagged for self-service are still hidden when AdLinkedIdentityResolver
        // reports them as AD-linked, matching the refusal EnrollAsync applies to the same
        // templates.
        var selfService = active
            .Where(t => t.AvailableSelfService && !AdLinkedIdentityResolver.IsAdLinked(t))
            .Select(t => new
            {
                id = t.Id,
                name = t.Name,
                description = t.Description,
                validityDays = t.ValidityDays,
                requiresApproval = t.RequiresApproval,
                selfServiceSubjectMode = t.SelfServiceSubjectMode.ToString(),
                allowedSanTypes = t.AllowedSanTypes.Select(s => s.ToString()).ToList(),
            })
            .ToList();

        return Results.Ok(selfService);
    }

    // Self-service enrollment against a published template
    internal static async Task<IResult> EnrollAsync(
        PortalEnrollRequest req,
        ITemplateRepository templateRepo,
        IEnrollmentRequestRepository enrollRepo,
        IAuditRepository audit,
        ICaEngine caEngine,
        TeldaBexDbContext db,
        HttpContext ctx,
        CancellationToken ct)
    {
        // Validation order matters for callers: a missing template id, CSR or PEM marker gives 400
        // before any database access, an unknown template gives 404, and a template that is not
        // offered for self-service gives 403.
        if (req.TemplateId == Guid.Empty)
            return Results.Problem("TemplateId is required.", statusCode: 400);

        if (string.IsNullOrWhiteSpace(req.CsrPem))
            return Results.Problem("CSR is required.", statusCode: 400);

        // Basic PEM sanity check
        if (!req.CsrPem.Contains("-----BEGIN") || !req.CsrPem.Contains("REQUEST-----"))
            return Results.Problem("CsrPem does not appear to be a valid PEM CSR.", statusCode: 400);

        var template = await templateRepo.GetByIdAsync(req.TemplateId, ct);
        if (template is null)
            return Results.NotFound("Template not found.");

        // The property pattern returns the helper's result as the response whenever it is
        // non-null; a null result means the template is not refused and processing continues.
        if (RefuseAdLinkedTemplate(template, "self-service requests") is { } adLinkedRefusal)
            return adLinkedRefusal;

        if (!template.IsActive)
            return Results.Problem("The selected template is not active.", statusCode: 400);

        if (!template.AvailableSelfService)
            return Results.Problem("This template is not available for self-service enrollment.", statusCode: 403);

        var username = ctx.User.Identity?.Name ?? "unknown";

        // Record the subject-variation posture alongside the requester, so admins can
        // audit under which mode a request was admitted.
        var metaDict = new Dictionary<string, string>
        {
            ["submittedBy"] = username,
            ["selfService"] = "true",
            ["selfServiceSubjectMode"] = template.SelfServiceSubjectMode.ToString(),
        };
        // Notes are added only when they contain non-whitespace text, so blank notes leave no
        // notes key in the metadata JSON.
        if (!string.IsNullOrWhiteSpace(req.Notes))
            metaDict["notes"] = req.Notes;

        // For DirectoryLocked templates, enforce at submission time that the CSR matches
        // the user's identity, so users get immediate, actionable feedback rather than a
        // failure after an admin approval cycle.
        if (template.SelfServiceSubjectMode == SelfServiceSubjectMode.DirectoryLocked)
        {
            // A missing or non-Guid name-identifier claim yields Guid.Empty, and then userEmail is
            // null whenever no AdminUsers row has that id; Validate still runs with the null
            // email.
            var userIdClaim = ctx.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
            var userId = Guid.TryParse(userIdClaim, out var gid) ? gid : Guid.Empty;

            var userEmail = await db.AdminUsers.AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => u.Email)
                .FirstOrDefaultAsync(ct);

            try
            {
                // The CSR is parsed only for DirectoryLocked templates; other modes store it after
                // the PEM marker check alone.
                var csrInfo = caEngine.ParseCsr(req.CsrPem.Trim());
                SelfServiceSubjectLock.Validate(csrInfo, username, userEmail);
                // lockedEmail is recorded only when validation passed and a non-blank email was
                // found, so its presence in metadata shows the email was part of the check.
                if (!string.IsNullOrWhiteSpace(userEmail))
                    metaDict["lockedEmail"] = userEmail;
            }
            catch (EnrollmentValidationException ex)
            {
                // Validation and parse failures map to 400 with different titles, so the client
                // can tell a readable CSR that does not match the account from one that could not
                // be parsed.
                return Results.Problem(ex.Message, statusCode: 400, title: "Request does not match your account");
            }
            catch (CaOperationException ex)
            {
                return Results.Problem(ex.Message, statusCode: 400, title: "The CSR could not be read");
            }
        }

        var enrollment = new EnrollmentRequest
        {
            TemplateId          = req.TemplateId,
            CsrPem              = req.CsrPem.Trim(),
            Protocol            = EnrollmentProtocol.Manual,
            Status              = EnrollmentRequestStatus.Pending,
            RequestedBy         = username,
            RequestorIpAddress  = ctx.Connection.RemoteIpAddress?.ToString(),
            MetadataJson        = JsonSerializer.Serialize(metaDict),
        };

        await enrollRepo.SaveAsync(enrollment, ct);
        // The audit entry is written after the request is saved and references enrollment.Id; if
        // this call fails, the saved request remains without its audit record.
        await audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.SelfServiceEnrollmentSubmitted",
            ActorIdentity = username,
            ActorIpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
            ResourceId = enrollment.Id,
            ResourceType = "EnrollmentRequest",
            Description = $"Self-service enrollment submitted by '{username}' for template '{template.Name}'.",
        }, ct);
        // Status is Pending in both cases; only the message text and requiresApproval flag reflect
        // whether the template requires approval.
        return Results.Ok(new
        {
            id              = enrollment.Id,
            status          = enrollment.Status.ToString(),
            requestedAt     = enrollment.RequestedAt,
            requiresApproval = template.RequiresApproval,
            message         = template.RequiresApproval
                ? "Your certificate request has been submitted and is awaiting administrator approval."
                : "Your certificate request has been submitted and is being processed.",
        });
    }

    // =========================================================================
    // UTILITIES — Certificate Converter
    // =========================================================================
    //
    // Stateless: the browser uploads certificate/key material and gets the converted
    // bytes back as a file download. Nothing submitted here is stored.
    //
    internal static async Task<IResult> ConvertCertificateAsync(
        HttpRequest request,
        CertificateConversionService converter,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        if (!request.HasFormContentType)
            return Results.Problem("Expected a multipart/form-data upload.", statusCode: 400);

        var form = await request.ReadFormAsync(ct);

        // keyFile and chainFile are optional at this layer -- whether they are required
        // depends on the chosen input format and is validated in the converter. Only a
        // missing certificate or an unknown output format is rejected up here.
        var certBytes = await ReadFormFileBytesAsync(form.Files["certFile"], ct);
        // The optional uploads are read the same way as the certificate; a missing part reaches
        // the converter as whatever ReadFormFileBytesAsync returns for it.
        var keyBytes = await ReadFormFileBytesAsync(form.Files["keyFile"], ct);
        var chainBytes = await ReadFormFileBytesAsync(form.Files["chainFile"], ct);

        // A null result from ReadFormFileBytesAsync is treated as the certificate file being absent.
        if (certBytes is null)
            return Results.Problem("No certificate file was uploaded.", statusCode: 400);

        // A missing outputFormat field reads as an empty string, which fails TryParse and produces
        // the message with empty quotes; names match case-insensitively, so "pem" and "PEM" both
        // parse.
        var format = form["outputFormat"].ToString();
        if (!Enum.TryParse<CertConversionFormat>(format, ignoreCase: true, out var outputFormat))
            return Results.Problem($"Unknown output format '{format}'.", statusCode: 400);

        try
        {
            var result = converter.Convert(
                certBytes, keyBytes, chainBytes,
                password: form["password"].ToString(),
                outputFormat: outputFormat,
                outputPassword: form["outputPassword"].ToString());

            // Sanitised so a hostile filename can't smuggle path separators or control
            // characters into the response header.
            var baseName = Path.GetFileNameWithoutExtension(form.Files["certFile"].FileName);
            // A blank name after stripping the extension, such as an upload named ".pem", falls
            // back to "certificate".
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "certificate";
            // Each invalid character becomes its own underscore, so a name with two invalid
            // characters in a row ends up with two underscores between the surrounding text.
            baseName = string.Join("_", baseName.Split(Path.GetInvalidFileNameChars()));

            var http = request.HttpContext;
            // Converter info lines are joined with " | " into one header; the expose header lets
            // browser script read X-Cert-Info on cross-origin responses.
            http.Response.Headers["X-Cert-Info"] = string.Join(" | ", result.Info);
            http.Response.Headers["Access-Control-Expose-Headers"] = "X-Cert-Info";

            return Results.File(result.Data, result.ContentType, $"{baseName}.{result.FileExtension}");
        }
        catch (CertConversionException ex)
        {
            // Exception messages from the converter are written to be shown to users.
            return Results.Problem(ex.Message, statusCode: 400, title: "Conversion failed");
        }
        catch (Exception ex)
        {
            // A genuinely unexpected failure parsing attacker-controllable input.
            // Log it, but hand the user a generic message rather than a stack trace.
            logger.LogError(ex, "Unexpected failure converting certificate material.");
            // The exception is logged, and the response is the same 400 shape as a converter
            // error, so clients handle both the same way.
            return Results.Problem(
                "The file could not be converted. Check that it is a valid certificate, key, PKCS#12 or PKCS#7 file.",
                statusCode: 400, title: "Conversion failed");
        }
    }

    // =========================================================================
    // UTILITIES — Generate CSR
    // =========================================================================
    //
    // The browser describes a subject and gets back a CSR. The private key is stored
    // encrypted alongside the pending request until it is used or discarded.

    // Lists the current user's pending CSRs, expiring stale ones first
    internal static async Task<IResult> GetPendingCsrsAsync(
        IPortalCsrRepository repo,
        HttpContext ctx,
        CancellationToken ct)
    {
        var username = ctx.User.Identity?.Name ?? string.Empty;
        // The cutoff is seven days before now, so a pending CSR created eight days ago is expired
        // before the listing is read; the call receives only the cutoff, not the username.
        await repo.ExpirePendingAsync(DateTime.UtcNow.AddDays(-7), ct);
        var requests = await repo.GetByOwnerAsync(username, ct);
        return Results.Ok(requests.Select(MapPortalCsr).ToList());
    }

    // Generate key pair + CSR
    internal static async Task<IResult> GenerateCsrAsync(
        CreatePortalCsrRequest req,
        IPortalCsrRepository repo,
        IFieldEncryptor enc,
        HttpContext ctx,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.CommonName))
            return Results.Problem("Common Name is required.", statusCode: 400);

        var username = ctx.User.Identity?.Name ?? "unknown";

        // --- Build X.500 subject (RDNs appended most-specific-first after CN) ---
        var dnParts = new List<string>();
        // Country is upper-cased and every value trimmed; for CommonName "web01", Country "us" and
        // Organization "Example" the DN becomes "C=US,O=Example,CN=web01".
        if (!string.IsNullOrWhiteSpace(req.Country))           dnParts.Add($"C={LdapAdLookupService.EscapeDnValue(req.Country.Trim().ToUpperInvariant())}");
        if (!string.IsNullOrWhiteSpace(req.State))             dnParts.Add($"ST={LdapAdLookupService.EscapeDnValue(req.State.Trim())}");
        if (!string.IsNullOrWhiteSpace(req.Locality))          dnParts.Add($"L={LdapAdLookupService.EscapeDnValue(req.Locality.Trim())}");
        if (!string.IsNullOrWhiteSpace(req.Organization))      dnParts.Add($"O={LdapAdLookupService.EscapeDnValue(req.Organization.Trim())}");
        if (!string.IsNullOrWhiteSpace(req.OrganizationalUnit))dnParts.Add($"OU={LdapAdLookupService.EscapeDnValue(req.OrganizationalUnit.Trim())}");
        dnParts.Add($"CN={LdapAdLookupService.EscapeDnValue(req.CommonName.Trim())}");
        if (!string.IsNullOrWhiteSpace(req.Email))             dnParts.Add($"emailAddress={LdapAdLookupService.EscapeDnValue(req.Email.Trim())}");
        var subjectDn = string.Join(",", dnParts);

        // Only 4096 is honoured as requested; any other value, such as 3072 or 0, produces a
        // 2048-bit key.
        var keySize = req.KeySize == 4096 ? 4096 : 2048;

        var sanEntries = (req.Sans ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        // --- Generate RSA key pair ---
        var rng    = new SecureRandom();
        var kpGen  = new RsaKeyPairGenerator();
        // Uses the standard public exponent 65537 with the selected modulus size and the caller's
        // SecureRandom.
        kpGen.Init(new RsaKeyGenerationParameters(
            Org.BouncyCastle.Math.BigInteger.ValueOf(65537), rng, keySize, 80));
        var keyPair = kpGen.GenerateKeyPair();

        // --- Build CSR ---
        Asn1Set? attributes = null;
        if (sanEntries.Count > 0)
        {
            var gn = sanEntries.Select(s =>
            {
                // Each SAN string is classified individually; anything not classified as an IP
                // address, URI or email is encoded as a DNS name.
                var san = SanValueClassifier.Classify(s, null);
                return san switch
                {
                    SanType.IpAddress => new GeneralName(GeneralName.IPAddress, s),
                    SanType.Uri       => new GeneralName(GeneralName.UniformResourceIdentifier, s),
                    SanType.Rfc822Name => new GeneralName(GeneralName.Rfc822Name, s),
                    _ => new GeneralName(GeneralName.DnsName, s),
                };
            }).ToArray();
            // The SAN extension is marked non-critical and wrapped in a PKCS#9 extensionRequest
            // attribute, which is how a PKCS#10 request asks the CA to include extensions.
            var extensions = new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension>
            {
                [X509Extensions.SubjectAlternativeName] = new X509Extension(false,
                    new DerOctetString(new GeneralNames(gn).GetEncoded()))
            });
            attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions)));
        }

        var signer  = new Asn1SignatureFactory("SHA256WithRSA", keyPair.Private, rng);
        // With no SAN entries, attributes stays null and is passed as such, so the CSR carries no
        // extension request at all.
        var csr     = new Pkcs10CertificationRequest(signer, new X509Name(subjectDn), keyPair.Public, attributes!);

        // --- Serialise to PEM ---
        string PrivKeyPem;
        // The plaintext PEM exists only in this local variable; only the output of enc.Protect is
        // stored.
        using (var sw = new StringWriter()) { new PemWriter(sw).WriteObject(keyPair.Private); PrivKeyPem = sw.ToString(); }

        string CsrPem;
        // The CSR is signed with the freshly generated private key, so the request proves
        // possession of the key it carries.
        using (var sw = new StringWriter()) { new PemWriter(sw).WriteObject(csr); CsrPem = sw.ToString(); }

        // --- Encrypt private key at rest ---
        var encryptedKey = enc.Protect(PrivKeyPem);

        // --- Persist ---
        var subjectSnapshot = JsonSerializer.Serialize(new
        {
            req.CommonName,
            req.Organization,
            req.OrganizationalUnit,
            req.Country,
            req.State,
            req.Locality,
            req.Email,
            req.Sans,
            KeySize = keySize,
        });

        // SubjectJson records the caller's raw field values plus the resolved key size, so a
        // request for 3072 bits is recorded as 2048.
        var csrRequest = new PortalCsrRequest
        {
            OwnerUsername             = username,
            CsrPem                    = CsrPem,
            EncryptedPrivateKeyBase64 = encryptedKey,
            SubjectJson               = subjectSnapshot,
            Status                    = PortalCsrStatus.Pending,
        };

        // The returned body is produced by MapPortalCsr from the same object just saved.
        await repo.SaveAsync(csrRequest, ct);
        return Results.Ok(MapPortalCsr(csrRequest));
    }

    // Discard a pending CSR
    internal static async Task<IResult> DiscardPendingCsrAsync(
        Guid id,
        IPortalCsrRepository repo,
        HttpContext ctx,
        CancellationToken ct)
    {
        var username = ctx.User.Identity?.Name ?? string.Empty;
        var csrRequest = await repo.GetByIdAsync(id, ct);
        // Existence is checked before ownership, so an unknown id gives 404 while another user's
        // id gives 403.
        if (csrRequest is null) return Results.NotFound();
        if (csrRequest.OwnerUsername != username) return Results.Forbid();
        // Discarded requests are marked Failed; no separate discarded status is used.
        csrRequest.Status = PortalCsrStatus.Failed;
        // The key is discarded on the in-memory entity before UpdateAsync, so that change is
        // persisted in the same update as the status.
        csrRequest.DiscardPrivateKey();
        await repo.UpdateAsync(csrRequest, ct);
        return Results.NoContent();
    }
}
