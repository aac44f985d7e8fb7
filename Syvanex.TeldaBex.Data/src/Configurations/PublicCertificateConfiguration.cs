/*
 * Maps publicly issued certificates to their table, with bounded identity fields, enum settings
 * stored as member names, and PEM, encrypted bundle and renewal configuration kept as unbounded
 * text. The subject alternative names list is written as a JSON string into a jsonb column and
 * read back as a list, never as null. The account and DNS provider links are optional, and
 * deleting either referenced row nulls the key instead of removing certificates. Indexes support
 * filtering on name, status, expiry and the active flag. Thumbprints must be unique, but only
 * among non-empty values.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

/// <summary>EF Core configuration for <see cref="PublicCertificate"/> — public certificates and renewal tracking.</summary>
internal sealed class PublicCertificateConfiguration : IEntityTypeConfiguration<PublicCertificate>
{
    public void Configure(EntityTypeBuilder<PublicCertificate> b)
    {
        b.ToTable("PublicCertificates");

        b.HasKey(e => e.Id);

        b.Property(e => e.CommonName)
            .IsRequired()
            .HasMaxLength(500);

        b.Property(e => e.Thumbprint)
            .HasMaxLength(128);

        b.Property(e => e.SerialNumber)
            .HasMaxLength(128);

        b.Property(e => e.IssuingCa)
            .HasMaxLength(500);

        b.Property(e => e.CertificatePem)
            .HasColumnType("text");

        b.Property(e => e.EncryptedPfxBase64)
            .HasColumnType("text");

        // Like the other enum columns here, this stores member names, and the given length caps
        // the longest name that fits.
        b.Property(e => e.RenewalProvider)
            .HasConversion<string>()
            .HasMaxLength(50);

        b.Property(e => e.RenewalConfigJson)
            .HasColumnType("text");

        b.Property(e => e.ChallengeType)
            .HasConversion<string>()
            .HasMaxLength(20);

        b.Property(e => e.CertKeyAlgorithm)
            .HasConversion<string>()
            .HasMaxLength(20);

        b.Property(e => e.Status)
            .HasConversion<string>()
            .HasMaxLength(30);

        // The converter uses default serializer options, so a list of two names is stored as a
        // JSON array string such as ["a.example","b.example"]. A stored JSON null reads back as an
        // empty list through the ?? fallback.
        b.Property(e => e.SubjectAlternativeNames)
            .HasColumnType("jsonb")
            .HasConversion<string>(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<List<string>>(v, (JsonSerializerOptions?)null) ?? new List<string>());

        // PublicCertificate → AcmeAccount (FK, SetNull) — nullable
        b.HasOne(e => e.AcmeAccount)
            .WithMany(a => a.Certificates)
            .HasForeignKey(e => e.AcmeAccountId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        // PublicCertificate → DnsProviderRecord (FK, SetNull) — nullable
        b.HasOne(e => e.DnsProvider)
            .WithMany(p => p.Certificates)
            .HasForeignKey(e => e.DnsProviderId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        b.HasIndex(e => e.CommonName);
        b.HasIndex(e => e.Status);
        // Indexing NotAfter lets range queries on expiry dates avoid scanning every certificate.
        b.HasIndex(e => e.NotAfter);
        b.HasIndex(e => e.IsActive);

        // The filter is raw PostgreSQL that quotes the column name, so renaming the column means
        // editing this string as well. NULL thumbprints never collide in a unique index anyway.
        b.HasIndex(e => e.Thumbprint)
            .IsUnique()
            .HasFilter("\"Thumbprint\" <> ''"); // partial unique: rows with an empty thumbprint are not subject to uniqueness
    }
}
