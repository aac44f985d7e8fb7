/*
 * Maps per-target outcomes to DeploymentTargetResults, with Status stored as its enum name and no
 * length cap.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DeploymentTargetResultConfiguration : IEntityTypeConfiguration<DeploymentTargetResult>
{
    public void Configure(EntityTypeBuilder<DeploymentTargetResult> b)
    {
        b.ToTable("DeploymentTargetResults");
        b.HasKey(e => e.Id);

        b.Property(e => e.ErrorMessage).HasMaxLength(2000);
        b.Property(e => e.Notes).HasMaxLength(4000);
        b.Property(e => e.Status).HasConversion<string>();

        // Results are deleted along with their run. No relationship for DeploymentTargetId is set
        // up in this method; the column only gets its own index.
        b.HasOne(e => e.DeploymentRun)
            .WithMany(r => r.TargetResults)
            .HasForeignKey(e => e.DeploymentRunId)
            .OnDelete(DeleteBehavior.Cascade);

        b.HasIndex(e => e.DeploymentRunId);
        b.HasIndex(e => e.DeploymentTargetId);
    }
}
