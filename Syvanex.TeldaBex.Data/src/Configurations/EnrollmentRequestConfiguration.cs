/*
 * Maps enrollment requests to the EnrollmentRequests table. The CSR text is required, requester,
 * reviewer and identity fields are length-capped, and status and protocol are stored by name.
 * Indexes support queries by status, request time and device.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class EnrollmentRequestConfiguration : IEntityTypeConfiguration<EnrollmentRequest>
{
    public void Configure(EntityTypeBuilder<EnrollmentRequest> b)
    {
        b.ToTable("EnrollmentRequests");
        b.HasKey(e => e.Id);

        b.Property(e => e.CsrPem).IsRequired();
        b.Property(e => e.RequestedBy).HasMaxLength(500);
        b.Property(e => e.RequestorIpAddress).HasMaxLength(100);
        b.Property(e => e.ReviewedBy).HasMaxLength(500);
        b.Property(e => e.ReviewComment).HasMaxLength(1000);
        b.Property(e => e.IssuedCertificateSerial).HasMaxLength(100);
        b.Property(e => e.AdSecurityIdentifier).HasMaxLength(184);
        b.Property(e => e.AdUserPrincipalName).HasMaxLength(256);
        b.Property(e => e.AuthenticatedUserSid).HasMaxLength(64);
        b.Property(e => e.AuthenticatedUserAccount).HasMaxLength(256);
        b.Property(e => e.Status).HasConversion<string>();
        b.Property(e => e.Protocol).HasConversion<string>();

        // This template link is required and uses Restrict, so a template cannot be deleted while
        // any enrollment request references it. Issued certificates, by contrast, are only
        // unlinked when their template is deleted.
        b.HasOne(e => e.Template)
            .WithMany(t => t.EnrollmentRequests)
            .HasForeignKey(e => e.TemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        // The override authority is optional. Deleting it sets OverrideCaId to null, which leaves
        // the request without an override instead of blocking the delete.
        b.HasOne(e => e.OverrideCa)
            .WithMany()
            .HasForeignKey(e => e.OverrideCaId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        b.HasIndex(e => e.Status);
        b.HasIndex(e => e.RequestedAt);
        b.HasIndex(e => e.DeviceId);
    }
}
