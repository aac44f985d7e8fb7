/*
 * Maps revocation records to RevocationRecords, allowing several per issued certificate and
 * exposing them as that certificate's RevocationHistory. Text fields have length caps, and Reason
 * is stored as its enum name with no length limit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class RevocationRecordConfiguration : IEntityTypeConfiguration<RevocationRecord>
{
    public void Configure(EntityTypeBuilder<RevocationRecord> b)
    {
        b.ToTable("RevocationRecords");
        b.HasKey(e => e.Id);

        b.Property(e => e.Comment).HasMaxLength(1000);
        b.Property(e => e.TriggeredBy).HasMaxLength(200);
        b.Property(e => e.ActorIdentity).HasMaxLength(500);
        b.Property(e => e.Reason).HasConversion<string>();

        // When the issued certificate is deleted, its whole revocation history is deleted with it.
        b.HasOne(e => e.IssuedCertificate)
            .WithMany(c => c.RevocationHistory)
            .HasForeignKey(e => e.IssuedCertificateId)
            .OnDelete(DeleteBehavior.Cascade);

        b.HasIndex(e => e.IssuedCertificateId);
        b.HasIndex(e => e.RevokedAt);
    }
}
