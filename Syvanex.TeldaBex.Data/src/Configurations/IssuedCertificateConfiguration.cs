/*
 * Maps issued certificates to the IssuedCertificates table. Identity fields are required and
 * length-capped, enums are stored by name, and subject alternative names are held as a jsonb
 * array. The links to authority, template and device each have their own delete rule. Serial
 * number and thumbprint are unique, and further indexes support filtering by status, expiry,
 * holder, device, authority and issue time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;
using System.Text.Json;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class IssuedCertificateConfiguration : IEntityTypeConfiguration<IssuedCertificate>
{
    // Shared JSON serializer options for every jsonb list-valued property on this entity.
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public void Configure(EntityTypeBuilder<IssuedCertificate> b)
    {
        b.ToTable("IssuedCertificates");
        b.HasKey(e => e.Id);

        b.Property(e => e.SerialNumber).HasMaxLength(100).IsRequired();
        // Required and uniquely indexed below, so two rows can never share a thumbprint.
        b.Property(e => e.Thumbprint).HasMaxLength(64).IsRequired();
        b.Property(e => e.SubjectDn).HasMaxLength(1000).IsRequired();
        // With no length cap, the PEM text column is unbounded.
        b.Property(e => e.CertificatePem).IsRequired();
        b.Property(e => e.UserPrincipalName).HasMaxLength(500);
        b.Property(e => e.MachineFqdn).HasMaxLength(500);
        b.Property(e => e.AdProvisionedObjectDn).HasMaxLength(1000);
        b.Property(e => e.AdProvisionedDomainId);
        b.Property(e => e.AdSecurityIdentifier).HasMaxLength(64);
        b.Property(e => e.RenewedFromSerial).HasMaxLength(100);
        b.Property(e => e.RevocationComment).HasMaxLength(1000);
        // Status is kept as text, so the composite authority-and-status index below compares enum
        // names rather than numbers.
        b.Property(e => e.Status).HasConversion<string>();
        b.Property(e => e.IssuedVia).HasConversion<string>();
        b.Property(e => e.KeyAlgorithm).HasConversion<string>();
        b.Property(e => e.RevocationReason).HasConversion<string>();

        // SAN stored as JSON array
        b.Property(e => e.SubjectAlternativeNames)
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v, _json),
                v => JsonSerializer.Deserialize<List<SubjectAlternativeName>>(v, _json)!);

        // Restrict: an authority that still has issued certificates cannot be deleted until those
        // rows are removed or reassigned.
        b.HasOne(e => e.CertificateAuthority)
            .WithMany(ca => ca.IssuedCertificates)
            .HasForeignKey(e => e.CertificateAuthorityId)
            .OnDelete(DeleteBehavior.Restrict);

        // Template est nullable : un certificat peut etre cree hors-template (HTTP API
        // directe, admin manuel). On conserve SetNull pour preserver la memoire historique.
        b.HasOne(e => e.Template)
            .WithMany(t => t.IssuedCertificates)
            .HasForeignKey(e => e.TemplateId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        // Nullable: a certificate may not be bound to an inventory record
        // (e.g. issued via the HTTP API directly without a device context).
        b.HasOne(e => e.Device)
            .WithMany(d => d.Certificates)
            .HasForeignKey(e => e.DeviceId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        // The unique index holds SerialNumber alone, so a serial must be unique across all
        // authorities, not just within one.
        b.HasIndex(e => e.SerialNumber).IsUnique();
        b.HasIndex(e => e.Thumbprint).IsUnique();
        b.HasIndex(e => e.Status);
        b.HasIndex(e => e.NotAfter);  // For expiry monitoring

        // Additional indexes for multi-criteria filtering
        b.HasIndex(e => e.UserPrincipalName);
        b.HasIndex(e => e.MachineFqdn);
        b.HasIndex(e => e.DeviceId);
        // Because CertificateAuthorityId is the leading column, this index serves filters on
        // authority alone as well as on authority plus status.
        b.HasIndex(e => new { e.CertificateAuthorityId, e.Status });
        b.HasIndex(e => e.IssuedAt);
        b.HasIndex(e => e.TemplateId);
    }
}
