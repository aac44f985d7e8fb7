/*
 * Maps internally issued certificate records, each linked to a template and optionally to an
 * overriding CA, its latest enrollment request and the certificate it produced. Template and CA
 * links use Restrict, so neither can be deleted while a record references it. The request and
 * issued-certificate links are cleared on delete instead. No link declares a reverse collection on
 * the other side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

/// <summary>EF Core configuration for <see cref="PrivateCertificate"/> — renewal tracking entity.</summary>
internal sealed class PrivateCertificateConfiguration : IEntityTypeConfiguration<PrivateCertificate>
{
    public void Configure(EntityTypeBuilder<PrivateCertificate> b)
    {
        b.ToTable("PrivateCertificates");

        b.HasKey(e => e.Id);

        b.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(200);

        b.Property(e => e.CommonName)
            .IsRequired()
            .HasMaxLength(500);

        // Mapped straight to jsonb with no converter, so PostgreSQL rejects any write whose text
        // is not valid JSON.
        b.Property(e => e.SubjectAlternativeNamesJson)
            .HasColumnType("jsonb");

        b.Property(e => e.CreatedBy)
            .HasMaxLength(200);

        b.HasOne(e => e.Template)
            .WithMany()
            .HasForeignKey(e => e.TemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        b.HasOne(e => e.OverrideCa)
            .WithMany()
            .HasForeignKey(e => e.OverrideCaId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        // With SetNull, deleting the referenced enrollment request or issued certificate keeps
        // this record and empties its key, so the record can outlive both.
        b.HasOne(e => e.LatestEnrollmentRequest)
            .WithMany()
            .HasForeignKey(e => e.LatestEnrollmentRequestId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        b.HasOne(e => e.IssuedCertificate)
            .WithMany()
            .HasForeignKey(e => e.IssuedCertificateId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        b.HasIndex(e => e.CreatedAt);
    }
}
