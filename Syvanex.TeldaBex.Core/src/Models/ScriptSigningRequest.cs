/*
 * Tracks one request to sign a PowerShell script: the owner, the original file name and source,
 * the status, links to an enrollment and the issued certificate, the signed output or error, and
 * when it was created and signed.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A tracked request to sign a PowerShell script.
/// Can be linked to an enrollment.
/// </summary>
public class ScriptSigningRequest
{
    /// <summary>
    /// Unlike the other records, Id has a public setter, so it can be replaced after construction.
    /// </summary>
    public Guid   Id            { get; set; } = Guid.NewGuid();
    public string OwnerUsername { get; set; } = string.Empty;
    public string FileName      { get; set; } = string.Empty;   // original .ps1 filename
    public string ScriptContent { get; set; } = string.Empty;   // original PowerShell source
    public ScriptSigningStatus Status { get; set; }

    public Guid?     EnrollmentRequestId { get; set; }
    public string?   CertificateSerial      { get; set; }
    public Guid?     IssuedCertificateId    { get; set; }

    public string?   SignedScriptContent  { get; set; }         // final output after signing
    public string?   ErrorMessage        { get; set; }

    public DateTime  CreatedAt  { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Nullable with no default, so it stays null until set.
    /// </summary>
    public DateTime? SignedAt   { get; set; }
}
