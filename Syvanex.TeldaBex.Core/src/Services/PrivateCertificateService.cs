/*
 * Creates, renews, syncs and deletes certificates whose private key the server generates. Create
 * and renew follow the same path. A key is generated in key storage, and the CA engine builds a
 * CSR whose SANs are typed by SanValueClassifier. The CSR is then submitted to EnrollmentService,
 * and the key is deleted again if enrollment throws or is rejected. When no certificate comes back
 * at once, SyncAfterEnrollmentResolvedAsync links it later by request id. Every switch to a new
 * certificate also moves deployment targets still pointing at the old one.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

public sealed class PrivateCertificateService
{
    private readonly IPrivateCertificateRepository _repo;
    private readonly ITemplateRepository _templates;
    private readonly IKeyStorageProvider _keyStorage;
    private readonly ICaEngine _ca;
    private readonly EnrollmentService _enrollment;
    private readonly ICertificateRepository _certs;
    private readonly IDeploymentTargetRepository _deploymentTargets;
    private readonly ILogger<PrivateCertificateService> _logger;

    public PrivateCertificateService(
        IPrivateCertificateRepository repo,
        ITemplateRepository templates,
        IKeyStorageProvider keyStorage,
        ICaEngine ca,
        EnrollmentService enrollment,
        ICertificateRepository certs,
        IDeploymentTargetRepository deploymentTargets,
        ILogger<PrivateCertificateService> logger)
    {
        _repo = repo;
        _templates = templates;
        _keyStorage = keyStorage;
        _ca = ca;
        _enrollment = enrollment;
        _certs = certs;
        _deploymentTargets = deploymentTargets;
        _logger = logger;
    }

    public Task<IReadOnlyList<PrivateCertificate>> GetAllAsync(CancellationToken ct = default)
        => _repo.GetAllAsync(ct);

    public Task<PrivateCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _repo.GetByIdAsync(id, ct);

    public async Task<PrivateCertificate> CreateAsync(
        string name, Guid templateId, string commonName,
        IReadOnlyList<string> sans, Guid? overrideCaId,
        bool autoRenew, string createdBy, CancellationToken ct = default)
    {
        var template = await _templates.GetByIdAsync(templateId, ct)
            ?? throw new InvalidOperationException($"Template {templateId} not found.");

        // From here on the key exists in storage, so each failure path below must delete it.
        var (keyRef, csr) = await GenerateKeyAndCsrAsync(template, commonName, sans, ct);

        EnrollmentOutcome outcome;
        try
        {
            outcome = await _enrollment.EnrollAsync(new EnrollmentSubmission
            {
                CsrPem = csr,
                TemplateId = templateId,
                OverrideCaId = overrideCaId,
                Protocol = EnrollmentProtocol.PrivateCert,
                RequestedBy = createdBy,
                ServerGeneratedKeyRef = keyRef,
            }, false, ct);
        }
        catch
        {
            // Clean up the generated key so a failed enrollment (CA unreachable, validation error)
            // doesn't leave an orphan behind.
            await TryDeleteKeyAsync(keyRef, ct);
            // The original exception is rethrown after cleanup. A failed key deletion is only
            // logged, so it never replaces this exception.
            throw;
        }

        // Only Rejected is an error here. Any other status falls through and saves a record.
        // IssuedCertificateId is null when no certificate came back.
        if (outcome.Status == EnrollmentOutcome.OutcomeStatus.Rejected)
        {
            await TryDeleteKeyAsync(keyRef, ct);
            throw new InvalidOperationException("Private certificate request was rejected: " + outcome.Reason);
        }

        var privateCert = new PrivateCertificate
        {
            Name = name,
            TemplateId = templateId,
            OverrideCaId = overrideCaId,
            CommonName = commonName,
            SubjectAlternativeNamesJson = JsonSerializer.Serialize(sans),
            LatestEnrollmentRequestId = outcome.RequestId,
            IssuedCertificateId = outcome.Certificate?.Certificate.Id,
            AutoRenew = autoRenew,
            CreatedBy = createdBy,
        };
        await _repo.SaveAsync(privateCert, ct);
        return privateCert;
    }

    /// <summary>
    /// Renews off the stored subject/SAN data with a fresh server-generated key. Submits a new
    /// enrollment against the current template (or the override CA), so a template edit is picked up
    /// at renewal time.
    /// </summary>
    public async Task<PrivateCertificate> RenewAsync(Guid id, string renewedBy, CancellationToken ct = default)
    {
        var pc = await _repo.GetByIdAsync(id, ct)
            ?? throw new InvalidOperationException($"PrivateCertificate {id} not found.");
        var template = await _templates.GetByIdAsync(pc.TemplateId, ct)
            ?? throw new InvalidOperationException($"Template {pc.TemplateId} not found.");

        // The SANs are classified against the template's current AllowedSanTypes. After a template
        // change, a value containing "@" can therefore switch between mail and UPN at renewal.
        var sans = DeserializeSans(pc.SubjectAlternativeNamesJson);
        var (keyRef, csr) = await GenerateKeyAndCsrAsync(template, pc.CommonName, sans, ct);

        EnrollmentOutcome outcome;
        try
        {
            outcome = await _enrollment.EnrollAsync(new EnrollmentSubmission
            {
                CsrPem = csr,
                TemplateId = pc.TemplateId,
                OverrideCaId = pc.OverrideCaId,
                Protocol = EnrollmentProtocol.PrivateCert,
                RequestedBy = renewedBy,
                ServerGeneratedKeyRef = keyRef,
            }, false, ct);
        }
        catch
        {
            await TryDeleteKeyAsync(keyRef, ct);
            throw;
        }

        if (outcome.Status == EnrollmentOutcome.OutcomeStatus.Rejected)
        {
            await TryDeleteKeyAsync(keyRef, ct);
            throw new InvalidOperationException("Renewal request was rejected: " + outcome.Reason);
        }

        // The new request id is stored even when no certificate is issued yet, so a later sync can
        // find this record through it.
        pc.LatestEnrollmentRequestId = outcome.RequestId;
        if (outcome.Certificate is not null)
        {
            await RepointToNewCertificateAsync(pc, outcome.Certificate.Certificate.Id, ct);
        }
        else
        {
            // Without a new certificate, only the request id changes. IssuedCertificateId keeps
            // pointing at the previous certificate, and targets are left alone.
            await _repo.UpdateAsync(pc, ct);
        }
        return pc;
    }

    /// <summary>
    /// When an enrollment request linked to a PrivateCertificate is approved after review, find that
    /// private cert and repoint it at the issued certificate.
    /// </summary>
    public async Task SyncAfterEnrollmentResolvedAsync(Guid enrollmentRequestId, CancellationToken ct = default)
    {
        // Resolved by an in-memory scan of the private-cert set.
        var all = await _repo.GetAllAsync(ct);
        // The first record with this request id is used. A request id that links to no private
        // certificate makes this a no-op.
        var pc = all.FirstOrDefault(p => p.LatestEnrollmentRequestId == enrollmentRequestId);
        if (pc is null) return;

        var req = pc.LatestEnrollmentRequest;
        // The sync stops silently unless the linked request is Approved and names a serial.
        // Request id, status and serial together decide whether to repoint.
        if (req?.Status != EnrollmentRequestStatus.Approved || string.IsNullOrEmpty(req.IssuedCertificateSerial)) return;

        var issued = await _certs.GetBySerialAsync(req.IssuedCertificateSerial, ct);
        // A missing certificate for the serial is logged and skipped. The private certificate
        // keeps its previous certificate.
        if (issued is null) { _logger.LogWarning("PrivateCertificate {Id}: approved request {RequestId} names serial {Serial}, but no matching IssuedCertificate was found.", pc.Id, enrollmentRequestId, req.IssuedCertificateSerial); return; }
        await RepointToNewCertificateAsync(pc, issued.Id, ct);
    }

    /// <summary>
    /// Deleting a PrivateCertificate never leaves a DeploymentTarget silently broken: refuses while any
    /// target still references its issued cert.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var pc = await _repo.GetByIdAsync(id, ct) ?? throw new InvalidOperationException($"PrivateCertificate {id} not found.");

        // A record that never got a certificate has nothing to check and is deleted straight away.
        if (pc.IssuedCertificateId is { } issuedId)
        {
            var targets = await _deploymentTargets.GetByIssuedCertAsync(issuedId, ct);
            if (targets.Count > 0)
                throw new InvalidOperationException(
                    "Cannot delete '" + pc.Name + "' — deployment target(s) still reference its certificate: " +
                    string.Join(", ", targets.Select(t => t.Name)) + ". Delete or repoint those targets first.");
        }

        await _repo.DeleteAsync(pc, ct);
    }

    private async Task RepointToNewCertificateAsync(PrivateCertificate pc, Guid newIssuedCertificateId, CancellationToken ct)
    {
        // The old id is kept before the overwrite, because it is the key used to find targets
        // still on the old certificate.
        var oldId = pc.IssuedCertificateId;
        pc.IssuedCertificateId = newIssuedCertificateId;
        await _repo.UpdateAsync(pc, ct);

        // Example: two targets point at certificate A. Renewal issues B, the record is updated to
        // B, both targets are set to B, and one SaveAsync call stores them. If the new id equals
        // the old one, no target is touched.
        if (oldId is not null && oldId != newIssuedCertificateId)
        {
            var stale = await _deploymentTargets.GetByIssuedCertAsync(oldId.Value, ct);
            foreach (var t in stale) t.IssuedCertificateId = newIssuedCertificateId;
            if (stale.Count > 0)
            {
                await _deploymentTargets.SaveAsync(ct);
                _logger.LogInformation("PrivateCertificate {Id} renewed: repointed {Count} deployment target(s) from certificate {OldId} to {NewId}.", pc.Id, stale.Count, oldId, newIssuedCertificateId);
            }
        }
    }

    /// <summary>
    /// Shared by create/renew — generate a key, persist its handle, and build the CSR the enrollment
    /// pipeline needs, so the key + CSR always exist together before enrollment runs.
    /// </summary>
    private async Task<(string KeyRef, string Csr)> GenerateKeyAndCsrAsync(
        CertificateTemplate template, string commonName, IReadOnlyList<string> sans, CancellationToken ct)
    {
        // The key label gets a fresh GUID in "N" format, so each create or renew asks for a
        // distinct key name.
        var keyRef = await _keyStorage.GenerateKeyAsync(template.KeyAlgorithm, $"privatecert-{Guid.NewGuid():N}", ct);
        string csr;
        try
        {
            var sanList = SanValueClassifier.ClassifyAll(sans, template.AllowedSanTypes);
            // The subject holds only the common name. Every other name travels in the classified SAN
            // list. The name is escaped so that a comma or plus stays inside the CN value.
            csr = await _ca.BuildCsrAsync(keyRef, "CN=" + LdapAdLookupService.EscapeDnValue(commonName), sanList, ct);
        }
        catch
        {
            await TryDeleteKeyAsync(keyRef, ct);
            throw;
        }
        return (keyRef, csr);
    }

    private async Task TryDeleteKeyAsync(string keyRef, CancellationToken ct)
    {
        try { await _keyStorage.DeleteKeyAsync(keyRef, ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete orphaned server-generated key '{KeyRef}'.", keyRef); }
    }

    /// <summary>
    /// Blank text and the JSON literal null both give an empty list. Malformed JSON throws from
    /// Deserialize.
    /// </summary>
    private static List<string> DeserializeSans(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? new List<string>()
            : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
}
