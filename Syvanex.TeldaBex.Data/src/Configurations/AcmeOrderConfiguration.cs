/*
 * Maps automated issuance orders to their own table. Endpoint addresses are length-bounded
 * strings, enum states are stored as member names, and JSON payloads, PEM texts and key material
 * go into unbounded text columns. Each order belongs to one public certificate, and deleting that
 * certificate deletes its orders. An order also points at an account, and that account cannot be
 * deleted while any order still references it. EF Core calls Configure once while building the
 * model, so no call order is needed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

/// <summary>EF Core configuration for <see cref="AcmeOrder"/> — ACME order flow for public certificates.</summary>
internal sealed class AcmeOrderConfiguration : IEntityTypeConfiguration<AcmeOrder>
{
    public void Configure(EntityTypeBuilder<AcmeOrder> b)
    {
        b.ToTable("AcmeOrders");

        b.HasKey(e => e.Id);

        b.Property(e => e.OrderUrl)
            .HasMaxLength(1000);

        b.Property(e => e.FinalizeUrl)
            .HasMaxLength(1000);

        b.Property(e => e.CertificateUrl)
            .HasMaxLength(1000);

        // HasConversion<string> stores the member name rather than its number, so reordering enum
        // members is harmless but renaming one strands existing rows; a name must fit in 50
        // characters.
        b.Property(e => e.Status)
            .HasConversion<string>()
            .HasMaxLength(50);

        b.Property(e => e.ChallengeType)
            .HasConversion<string>()
            .HasMaxLength(20);

        // These JSON columns are plain text, not jsonb, so PostgreSQL neither parses nor rejects
        // their contents on write.
        b.Property(e => e.AuthorizationsJson)
            .HasColumnType("text");

        b.Property(e => e.HttpChallengeTokensJson)
            .HasColumnType("text");

        b.Property(e => e.DnsChallengeRecordsJson)
            .HasColumnType("text");

        b.Property(e => e.DnsAutoPublishedDomainsJson)
            .HasColumnType("text");

        b.Property(e => e.EncryptedPrivateKeyPem)
            .HasColumnType("text");

        b.Property(e => e.CsrPem)
            .HasColumnType("text");

        b.Property(e => e.ErrorMessage)
            .HasMaxLength(2000);

        // AcmeOrder → PublicCertificate (FK, Cascade)
        b.HasOne(e => e.PublicCertificate)
            .WithMany(c => c.AcmeOrders)
            .HasForeignKey(e => e.PublicCertificateId)
            .OnDelete(DeleteBehavior.Cascade);

        // AcmeOrder → AcmeAccount (FK, Restrict)
        b.HasOne(e => e.AcmeAccount)
            .WithMany()
            .HasForeignKey(e => e.AcmeAccountId)
            .OnDelete(DeleteBehavior.Restrict);

        // These indexes let queries fetch one certificate's orders, filter by status and sort by
        // CreatedAt without a full table scan; the first also speeds up the cascade delete from
        // PublicCertificates.
        b.HasIndex(e => e.PublicCertificateId);
        b.HasIndex(e => e.Status);
        b.HasIndex(e => e.CreatedAt);
    }
}
