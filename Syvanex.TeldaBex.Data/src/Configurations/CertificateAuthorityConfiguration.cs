/*
 * Maps certificate authorities to their table. Identity, key reference, base URL, serial number,
 * thumbprint and certificate are required, and the revocation and status paths are bounded. Key
 * algorithm, storage provider and CA type are stored as enum member names. CAs form a tree through
 * an optional parent link with Restrict, so a parent cannot be deleted until its subordinates are
 * removed or moved to another parent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

/// <summary>EF Core configuration for <see cref="CertificateAuthority"/> — control-plane metadata and trust configuration.</summary>
internal sealed class CertificateAuthorityConfiguration : IEntityTypeConfiguration<CertificateAuthority>
{
    public void Configure(EntityTypeBuilder<CertificateAuthority> b)
    {
        b.ToTable("CertificateAuthorities");

        b.HasKey(e => e.Id);

        b.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(200);

        b.Property(e => e.SubjectDn)
            .IsRequired()
            .HasMaxLength(1000);

        // Required but given no maximum length, so the PostgreSQL provider maps it to an unbounded
        // text column.
        b.Property(e => e.CertificatePem)
            .IsRequired();

        b.Property(e => e.KeyReference)
            .IsRequired()
            .HasMaxLength(500);

        b.Property(e => e.BaseUrl)
            .IsRequired()
            .HasMaxLength(500);

        b.Property(e => e.SerialNumber)
            .IsRequired()
            .HasMaxLength(100);

        b.Property(e => e.Thumbprint)
            .IsRequired()
            .HasMaxLength(64);

        b.Property(e => e.CrlPath)
            .HasMaxLength(200);

        b.Property(e => e.DeltaCrlPath)
            .HasMaxLength(200);

        b.Property(e => e.OcspPath)
            .HasMaxLength(200);

        // These enum-name columns have no HasMaxLength, so they also become unbounded text.
        b.Property(e => e.KeyAlgorithm)
            .HasConversion<string>();

        b.Property(e => e.KeyStorageProvider)
            .HasConversion<string>();

        b.Property(e => e.CaType)
            .HasConversion<string>();

        b.HasOne(e => e.ParentCa)
            .WithMany(e => e.SubordinateCas)
            .HasForeignKey(e => e.ParentCaId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        b.HasIndex(e => e.IsActive);
        b.HasIndex(e => e.IsSystemDefault);
        b.HasIndex(e => e.CaType);
        b.HasIndex(e => e.ParentCaId);
        // The uniqueness index has no filter and the column is required, so no two CA rows may
        // share a thumbprint, inactive rows included, and even two empty strings would conflict.
        b.HasIndex(e => e.Thumbprint)
            .IsUnique();
    }
}
