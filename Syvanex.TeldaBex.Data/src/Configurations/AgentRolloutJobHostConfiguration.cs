/*
 * Maps agent rollout job hosts to a table with text limits on the host and result fields, the
 * status enum stored by name, and deletion that cascades from the owning job.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AgentRolloutJobHostConfiguration : IEntityTypeConfiguration<AgentRolloutJobHost>
{
    public void Configure(EntityTypeBuilder<AgentRolloutJobHost> b)
    {
        b.ToTable("AgentRolloutJobHosts");
        b.HasKey(e => e.Id);

        b.Property(e => e.Host).IsRequired().HasMaxLength(253);
        // The enum is saved by member name, so renaming a member leaves old rows unreadable, and
        // any name over 20 characters will not fit the column.
        b.Property(e => e.Status).HasConversion<string>().HasMaxLength(20);
        b.Property(e => e.PreflightStatus).HasMaxLength(30);
        b.Property(e => e.InstalledVersion).HasMaxLength(50);
        b.Property(e => e.OperatingSystem).HasMaxLength(200);
        b.Property(e => e.Detail).HasMaxLength(2000);
        b.Property(e => e.Diagnosis).HasMaxLength(2000);

        b.HasOne(e => e.Job)
            .WithMany(j => j.Hosts)
            .HasForeignKey(e => e.AgentRolloutJobId)
            .OnDelete(DeleteBehavior.Cascade);

        b.HasIndex(e => e.AgentRolloutJobId);
        b.HasIndex(e => e.Status);
    }
}
