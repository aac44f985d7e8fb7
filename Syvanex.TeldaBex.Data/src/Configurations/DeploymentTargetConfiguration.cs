/*
 * Maps deployment targets to DeploymentTargets. Each target can link to a public certificate, an
 * issued certificate and a credential, and all three links are optional in the schema. Deleting
 * either certificate deletes its targets, but deleting a credential only clears the link. JSON
 * payloads go into unbounded text columns, while Type and LastStatus are stored as enum names of
 * up to 30 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DeploymentTargetConfiguration : IEntityTypeConfiguration<DeploymentTarget>
{
    public void Configure(EntityTypeBuilder<DeploymentTarget> b)
    {
        b.ToTable("DeploymentTargets");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.ConfigJson).HasColumnType("text").IsRequired();
        b.Property(e => e.Type).HasConversion<string>().HasMaxLength(30);
        b.Property(e => e.LastStatus).HasConversion<string>().HasMaxLength(30);
        b.Property(e => e.LastDeployedThumbprint).HasMaxLength(128);
        b.Property(e => e.LastDiscoveryJson).HasColumnType("text");

        // Both certificate foreign keys can be null, so the schema does not require exactly one of
        // them to be set.
        b.HasOne(e => e.PublicCertificate)
            .WithMany(p => p.DeploymentTargets)
            .HasForeignKey(e => e.PublicCertificateId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired(false);

        b.HasOne(e => e.IssuedCertificate)
            .WithMany(i => i.DeploymentTargets)
            .HasForeignKey(e => e.IssuedCertificateId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired(false);

        // WithMany() has no navigation, so a credential does not list its targets, and deleting
        // one leaves each target's CredentialId set to null.
        b.HasOne(e => e.Credential)
            .WithMany()
            .HasForeignKey(e => e.CredentialId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        b.HasIndex(e => e.PublicCertificateId);
        b.HasIndex(e => e.IssuedCertificateId);
        b.HasIndex(e => e.CredentialId);
    }
}
