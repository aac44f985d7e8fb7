/*
 * Maps deployment runs to DeploymentRuns. Every run must have a certificate thumbprint of up to
 * 128 characters, and it can optionally link to a public certificate, an issued certificate, or
 * both. The run's per-target results point back to it through TargetResults. Trigger is stored as
 * an enum name capped at 30 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DeploymentRunConfiguration : IEntityTypeConfiguration<DeploymentRun>
{
    public void Configure(EntityTypeBuilder<DeploymentRun> b)
    {
        b.ToTable("DeploymentRuns");
        b.HasKey(e => e.Id);

        b.Property(e => e.Notes).HasMaxLength(2000);
        b.Property(e => e.CertificateThumbprint).IsRequired().HasMaxLength(128);
        b.Property(e => e.Trigger).HasConversion<string>().HasMaxLength(30);

        // Deleting a linked certificate deletes its runs, and the cascade on
        // DeploymentTargetResults then deletes those runs' results as well.
        b.HasOne(e => e.PublicCertificate)
            .WithMany(p => p.DeploymentRuns)
            .HasForeignKey(e => e.PublicCertificateId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired(false);

        b.HasOne(e => e.IssuedCertificate)
            .WithMany(i => i.DeploymentRuns)
            .HasForeignKey(e => e.IssuedCertificateId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired(false);

        b.HasIndex(e => e.PublicCertificateId);
        b.HasIndex(e => e.IssuedCertificateId);
        b.HasIndex(e => e.StartedAt);
    }
}
